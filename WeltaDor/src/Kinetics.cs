/*
 * Fits a one-site binding model to one spot's response curve across a series of flow phases. It
 * first estimates the off rate by fitting a single exponential decay to resampled dissociation
 * windows of all phases. It then searches for the on rate whose association windows, with that off
 * rate fixed and one shared amplitude taken as RMax, best match the curve. Frame offsets become
 * seconds through 帧长, and rates are searched on a negative log10 scale. A shared semaphore caps
 * concurrent fits at eight.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WeltaDor
{
    public static class Kinetics
    {
        static SemaphoreSlim maxWorkers=new SemaphoreSlim(8);
        /// <summary>
        /// P还原 returns 10 to the minus x and P变换 returns minus log10 x, so each undoes the other: 9
        /// and 1e-9.
        /// </summary>
        public static float P还原(this float 变换量)
        {
            return (float)Math.Pow(10, -变换量);
        }


        public static float P变换(this float 变换量)
        {
            return (float)-Math.Log10(变换量);
        }

        public static SampleSpotKinetics 一元拟合(double[] 全长曲线, IReadOnlyList<ISampleFlowPhase> 时序组, float 帧长 = 125.0f / 1000, int 重采样 = 40)
        {
            // Released in finally, so an exception still frees the slot.
            maxWorkers.Wait();
            try
            {
                /*
                 *  PKO估算
                 */
                //从平台期数据重采样拟合e指数曲线
                double pKOut = Double.NaN, koffPredict = Double.NaN;
                {
                    // The step comes from the first phase's T4 - T3 divided by 重采样 and is reused
                    // for all phases. 4000 frames with 重采样 40 gives step 100, so at 帧长 0.125
                    // samples are 12.5 s apart. The baseline averages 32 frames ending at T0 +
                    // TStart, and 40 samples follow T0 + T3.
                    int step = 时序组.Select(s => s.T4 - s.T3).First() / 重采样;
                    var ysLists = (from p in 时序组
                                   let baseline = Enumerable.Range(0, 32).Select(s => 全长曲线[p.T0 + p.TStart - s]).Average()
                                   select Enumerable.Range(0, 40).Select(s => 全长曲线[p.T0 + p.T3 + s * step] - baseline).ToArray()).ToList();

                    // For each guess, builds exp(-koff * t) at the sample times, fits each phase's
                    // amplitude through the origin and sums the squared residuals. The search
                    // starts at pKoff 4, meaning koff 1e-4 per second, with tolerance 1e-4 and at
                    // most 1000 iterations.
                    pKOut = MathNet.Numerics.FindMinimum.OfScalarFunction(pKoffGuess =>
                    {
                        double koff = Math.Pow(10, -pKoffGuess);
                        double[] ratios = Enumerable.Range(0, 40).Select(s => s * (double)(step) * 帧长 * koff).Select(s => Math.Exp(-s)).ToArray();
                        double e = 0;
                        foreach (var list in ysLists)
                        {
                            double fitted = SimpleRegression.FitThroughOrigin(ratios, list);
                            e += Enumerable.Sum(Enumerable.Range(0, 40).Select(s => ratios[s] * fitted - list[s]).Select(s => s * s));
                        }
                        return e;
                    }, 4, 1e-4, 1000);
                    koffPredict = Math.Pow(10, -pKOut);

                    {
                        double koff = koffPredict;
                        double[] ratios = Enumerable.Range(0, 40).Select(s => s * (double)(step) * 帧长 * koff).Select(s => Math.Exp(-s)).ToArray();
                        foreach (var list in ysLists)
                        {
                            double fitted = SimpleRegression.FitThroughOrigin(ratios, list);
                            var expected = Enumerable.Range(0, 40).Select(s => ratios[s] * fitted).ToArray();
                            var oy = Enumerable.Range(0, 40).Select(s => list[s]).ToArray();
                        }
                    }

                }

                /*
                 *  残基最小化拟合
                 */
                List<double> ysList = new List<double>();
                // ys here and xs in the objective come from identical loops, so their order and
                // length match. T2 - T1 must be at least 重采样; otherwise step is 0 and the loop
                // never advances. The baseline averages 40 frames ending at T0 + TStart.
                foreach (var flowPahse in 时序组)
                {
                    double baseline = Enumerable.Range(0, 40).Select(s => 全长曲线[flowPahse.T0 + flowPahse.TStart - s]).Average();
                    int step = (flowPahse.T2 - flowPahse.T1) / 重采样;
                    for (int i = flowPahse.T1; i < flowPahse.T2; i += step)
                    {
                        ysList.Add(全长曲线[flowPahse.T0 + i] - baseline);
                    }
                }
                double[] ys = ysList.ToArray();
                double[] xs = new double[ys.Length];
                // The objective updates these captured values because FindMinimum returns only the
                // best argument, not its amplitude or residual.
                double minResidualSum = double.MaxValue;
                double argMinRmax = Double.NaN;
                double argMinChiSquare = Double.NaN;
                double pKOn = MathNet.Numerics.FindMinimum.OfScalarFunction(pKonGuess =>
                {
                    double k = Math.Pow(10, -pKonGuess);
                    int index = 0;
                    foreach (var flowPahse in 时序组)
                    {
                        // coefficient is the equilibrium bound fraction C / (C + koff/kon), and
                        // altKoff is the observed rate kon*C + koff. With C 1e-8, kon 1e6 and koff
                        // 1e-2, the fraction is 0.5 and the rate is 0.02 per second.
                        double coefficient = flowPahse.Concentration / (flowPahse.Concentration + koffPredict / k);
                        double altKoff = k * flowPahse.Concentration + koffPredict;
                        int step = (flowPahse.T2 - flowPahse.T1) / 重采样;
                        
                        for (int i = flowPahse.T1; i < flowPahse.T2; i += step)
                        {
                            xs[index++] = coefficient * (1 - Math.Exp(altKoff * (flowPahse.TStart - i) * (帧长)));
                        }
                    }
                    // The amplitude fitted through the origin is the RMax candidate for this
                    // guess.
                    double fitted = SimpleRegression.FitThroughOrigin(xs, ys);
                    double residualSum = 0;
                    for (int tick = 0; tick < xs.Length; tick++)
                    {
                        double residual = ys[tick] - xs[tick] * fitted;
                        residualSum += residual * residual;
                    }
                    if (residualSum < minResidualSum)
                    {
                        minResidualSum = residualSum;
                        argMinRmax = fitted;
                        argMinChiSquare = residualSum / xs.Length;
                    }

                    return residualSum;
                }, -5, 1e-8, 1000);
                // Passes the best amplitude, its mean squared residual and both fitted log-scale
                // rates.
                SampleSpotKinetics sampleLevelKinectics = new SampleSpotKinetics((float)argMinRmax, (float)argMinChiSquare, (float)pKOn, (float)pKOut);


                /*
                 * 接近曲率作图检查
                 */
                int dissociationLength = 时序组.First().T4 - 时序组.First().T3;
                double[] koffDecay = Enumerable.Range(0, dissociationLength).Select(s => s * 帧长 * koffPredict).Select(s => Math.Exp(-s)).ToArray();
                foreach (var flowPahse in 时序组)
                {
                    float[] createdArray = new float[flowPahse.TPeak - flowPahse.TStart];
                    float coefficient = flowPahse.Concentration / (flowPahse.Concentration + sampleLevelKinectics.KOff1 / sampleLevelKinectics.KOn1);
                    float altKoff = sampleLevelKinectics.KOn1 * flowPahse.Concentration + sampleLevelKinectics.KOff1;
                    for (int i = 0; i < createdArray.Length; i++)
                    {
                        createdArray[i] = (float)(argMinRmax * coefficient * (1 - Math.Exp(-1f * altKoff * i * (帧长))));
                    }
                    double baseline = Enumerable.Range(0, 8).Select(s => 全长曲线[flowPahse.T0 + flowPahse.TStart - s]).Average();
                    var nybaseline = Enumerable.Range(flowPahse.T0 + flowPahse.T3, dissociationLength).Select(s => 全长曲线[s] - baseline).ToArray();
                    var 基线调整刨除数据RD = SimpleRegression.FitThroughOrigin(koffDecay, nybaseline);
                }

                return sampleLevelKinectics;

            }
            finally
            {
                maxWorkers.Release();
            }
        }
    }
}
