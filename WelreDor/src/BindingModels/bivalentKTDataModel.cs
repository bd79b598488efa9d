/*
 * Fits a two-step (bivalent) binding model to kinetic-titration sensor curves and draws model
 * curves from the current rate constants. The private FitCurve rebuilds the injected-concentration
 * profile from the flow phases and subtracts a baseline. It then searches four log10 rate
 * constants whose predicted summed signal, scaled by a least-squares factor through the origin,
 * best matches the data. The public FitCurve runs this twice: a coarse pass on every 32nd frame,
 * then a full-resolution pass seeded from it. It stores the results as negated logs together with
 * a window-based signal amplitude and per-phase fitted segments, all inside the shared MaxWorker
 * wait/release pair.
 */
using MathNet.Numerics.LinearAlgebra;
using WeltaDor;
using ScottPlot;

namespace WelreDor.BindingModels
{
    public class BivalentKTDataModel: BivalentBindingDataModel
    {
        public override string ModelName => "1:2 KT";

        public override string ModelDescription => "Bivalent binding experiment performed in kinetic titration mannor";

        public override bool IsKineticTitration => true;

        /// <summary>
        /// Builds a fresh chart from Kon, Koff, KOn2 and KOff2 over the schedule from
        /// GenerateConcentrationCurve; per the legends, X of each ratio pair is the LR share, Y the
        /// LR2 share, and "Overall" their sum.
        /// </summary>
        public override ScottPlot.Plot Plot {
            get {
                var plot =  new ScottPlot.Plot();
                var (currConcsT, newConc) = KineticTitrationDataModel.GenerateConcentrationCurve(this);
                var xs = currConcsT.ToArray();
                var ratios = BivalentBindingDataModel.ComputeSignalRatio(currConcsT, newConc, Kon, Koff, KOn2, KOff2);
                var ysSum = ratios.Select(s => s.X + s.Y).ToArray();
                var ysInner = ratios.Select(s => s.X).ToArray();
                var ysOuter = ratios.Select(s => s.Y).ToArray();
                var plt = plot.Add.SignalXY(xs, ysSum);
                var plt2 = plot.Add.SignalXY(xs, ysInner);
                var plt3 = plot.Add.SignalXY(xs, ysOuter);
                plt.LegendText = "Overall";
                plt2.LegendText = "LR";
                plt3.LegendText = "LR2";
                return plot;
            }
        }

        /// <summary>
        /// Initial values and the first four returned values are log10 rate constants; the fifth is
        /// the scale b. downSample is the frame stride, and the out curves lie on that sampled
        /// grid.
        /// </summary>
        private static (double, double, double, double, double) FitCurve(double logkonInit, double logkoffInit, double logkon2Init, double logkoff2Init, double[] rawCurve, IReadOnlyList<SampleFlowPhase> phases, int downSample, out double[] tearedCurve, out double[] fittedCurve, out double tearValue, double frameLength = 0.125)
        {
            // Sorts a copy so the caller's list is untouched and phases are processed in time
            // order.
            var phases2 = phases.ToList(); phases2.Sort((x, y) => x.T0 - y.T0);

            var ts = new List<int>();
            var concs = new List<double>();
            // Each phase yields frame offsets from its T0 with a trapezoid concentration: zero
            // before TStart, linear rise to Concentration at T1, flat until TPeak, linear fall to
            // zero at T3, then zero.
            for (var index = 0; index < phases2.Count; index++)
            {
                var phase = phases2[index];
                for (var t = 0; t < phase.TStart; t += downSample) { ts.Add(phase.T0 + t); concs.Add(0); }
                // Example: Concentration 10, TStart 100, T1 200, t 150 gives 10*50/100 = 5.
                for (var t = phase.TStart; t < phase.T1; t += downSample) { ts.Add(phase.T0 + t); concs.Add(phase.Concentration * (t - phase.TStart) / (phase.T1 - phase.TStart)); }
                for (var t = phase.T1; t < phase.TPeak; t += downSample) { ts.Add(phase.T0 + t); concs.Add(phase.Concentration); }
                for (var t = phase.TPeak; t < phase.T3; t += downSample) { ts.Add(phase.T0 + t); concs.Add((phase.Concentration - phase.Concentration * (t - phase.TPeak) / (phase.T3 - phase.TPeak))); }
                // Only the last phase runs to its own TFin; earlier ones stop at the next phase's
                // T0, so no frame is emitted twice.
                if (index == phases2.Count - 1)
                    for (var t = phase.T3; t < phase.TFin; t += downSample) { ts.Add(phase.T0 + t); concs.Add(0); }
                else
                    for (var t = phase.T3; phase.T0 + t < phases2[index + 1].T0; t += downSample) { ts.Add(phase.T0 + t); concs.Add(0); }
            }
            // Converts frame numbers to time by multiplying by frameLength per frame.
            var xs = ts.Select(s => s * frameLength).ToArray();

            // The baseline is the mean raw value over frames T0..T0+TStart-1 of the first phase; a
            // TStart of 0 makes Average throw InvalidOperationException.
            var tear = Enumerable.Range(phases2[0].T0, phases2[0].TStart).Select(s => rawCurve[s]).Average();
            tearValue = tear;
            var signals = ts.Select(s => rawCurve[s] - tear).ToArray();
            tearedCurve = signals;
            // Captured by func and updated on every evaluation, because the optimizer returns only
            // the four parameters, not the scale or curve.
            var argMinb = double.NaN;
            double[] argMinCurve = null;
            var minsqSum = double.MaxValue;

            // Works in log space, so 10^x keeps every rate positive. b is the least-squares slope
            // with no intercept; for predictions [0.5, 1] against signals [1, 2], b = 2 and the
            // residual sum is 0.
            double func(double logkon, double logkloff, double logkon2, double logkoff2)
            {
                var infy = BivalentBindingDataModel.ComputeSignalRatio(xs, concs, Math.Pow(10, logkon), Math.Pow(10, logkloff), Math.Pow(10, logkon2), Math.Pow(10, logkoff2)).Select(s => (double)(s.X + s.Y)).ToArray();
                var b = MathNet.Numerics.Fit.LineThroughOrigin(infy, signals);
                var tmpSqSum = 0.0;
                for (var i = 0; i < signals.Length; i++)
                {
                    var t = infy[i] * b; t = signals[i] - t; tmpSqSum += t * t;
                }
                if (tmpSqSum < minsqSum) { minsqSum = tmpSqSum; argMinb = b; argMinCurve = infy; }
                return tmpSqSum;
            }
            // A derivative-free search from the four starting logs, with tolerance 1e-8 and at
            // most 5000 iterations.
            var res = MathNet.Numerics.FindMinimum.OfFunction(func, logkonInit, logkoffInit, logkon2Init, logkoff2Init, 1e-8, 5000);

            fittedCurve = argMinCurve.Select(s => s * argMinb).ToArray();

            return (res.Item1, res.Item2, res.Item3, res.Item4, argMinb);
        }

        public override SampleSpotKinetics FitCurve(double[] rawCurve, double[] backgroundCurve, IReadOnlyList<SampleFlowPhase> phases, double frameLength = 0.125)
        {
            AbstractBindingDataModel.MaxWorker.Wait();
            try
            {
                // The coarse pass starts from logs 3, -3, -3, -3 and uses every 32nd frame to cut
                // cost before the full pass.
                var (mprime, kminus, kplus2, kminus2, _) = FitCurve(3, -3, -3, -3, rawCurve, phases, 32, out var auc, out _, out _, frameLength);
                var (kon2, koff2, d3, d4, rmax) = FitCurve(mprime, kminus, kplus2, kminus2, rawCurve, phases, 1, out var tearedCurve, out var fittedCurve, out var tear, frameLength);
                // Stored as negated logs: a fitted log10 kon of 5 gives PKOn1 = -5.
                var ret = new SampleSpotKinetics { PKOn1 = (float)-kon2, PKOff1 = (float)-koff2, PKOn2 = (float)-d3, PKOff2 = (float)-d4, RMax = (float)rmax };

                // compute signal
                var phases2 = phases.ToList();
                phases2.Sort((x, y) => x.T0 - y.T0);
                var minT = phases.Select(s => s.T0).Min();
                var firstPhase = phases2.First();
                var lastPhase = phases2.Last();
                var smgmax = double.NaN;
                // Integer division sets the window: T0 0 and T1 300 give frames 100..199, whose
                // mean and SD form the reference level.
                var (m2, sd2) = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(rawCurve.Skip(firstPhase.T0 + firstPhase.T1 / 3).Take(firstPhase.T1 / 3));
                // For TPeak 800 and T2 600 the window starts at offset (2400+600)/4 = 750 into the
                // last phase; m4 minus m2 becomes Signal.
                var m4 = MathNet.Numerics.Statistics.Statistics.Mean(rawCurve.Skip(lastPhase.T0 + (3 * lastPhase.TPeak + lastPhase.T2) / 4).Take((lastPhase.T3 - lastPhase.T2) / 4));
                m4 -= m2;
                ret.Signal = (float)m4;
                var k2 = 1 - sd2 / m4;
                if (k2 > 0 && k2 < 1)
                    smgmax = -Math.Log(k2) / (lastPhase.T4 - lastPhase.T3);
                smgmax = Math.Log10(smgmax);

                // compute signal curves
                for (var i = 0; i < phases2.Count; i++)
                {
                    var from = phases2[i].T0;
                    // Index s of the full-resolution fittedCurve is frame s + minT, because that
                    // pass starts at the first T0 with stride 1. Each segment ends at the next
                    // phase's T0 inclusive, and the last ends at the final fitted frame.
                    var to = (i < phases2.Count - 1) ? phases2[i + 1].T0 : (fittedCurve.Length - 1 + minT);
                    var from2 = from - minT;
                    var to2 = to - minT;
                    ret.PlottingData.Add((from, to, (float)tear, Enumerable.Range(from2, to2 - from2 + 1).Select(s => (float)fittedCurve[s]).ToArray()));
                }
                ret.ComputeFitQuality(rawCurve);
                return ret;
            }
            finally
            {
                // Released in finally so a throwing fit never keeps its slot.
                AbstractBindingDataModel.MaxWorker.Release();
            }
        }
    }
}
