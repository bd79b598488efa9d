/*
 * Fits a multi-cycle binding experiment, with each injection phase handled on its own, to a 1:1
 * binding curve plus a nonspecific binding term. The nonspecific term has its own on rate and no
 * off rate. Each phase gets its own concentration timeline and its own baseline. The signals and
 * simulated curves are concatenated phase by phase, so one pair of amplitudes covers all phases.
 * The private FitCurve minimizes squared error over three log10 rates without bounds, then
 * rebuilds one fitted curve per phase. The public FitCurve runs it coarse and then fine and
 * packages the rates and curves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.RootFinding;
using WeltaDor;
using ScottPlot;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace WelreDor.BindingModels
{
    public partial class NSBDataModel : BasicBindingDataModel
    {
        public override string ModelName => "1:1 NSB";

        public override string ModelDescription => "Non Specific Binding (NSB) is model with a standalone Kon and Rmax, Koff of NSB is considered infinitly small";




        /// <summary>
        /// Sums the 1:1 curve and nsbrmax times a curve built with nsbKon and zero off rate, so the
        /// nonspecific part rises with exposure but never decays.
        /// </summary>
        public static double[] ComputeSignalRatio(IReadOnlyList<double> xs, IReadOnlyList<double> concs ,double kon, double koff, double nsbKon, double nsbrmax)
        {
            double[] trickingSignal = ComputeSignalRatio(xs, concs, kon, koff);
            double[] trickingSignal2 = ComputeSignalRatio(xs, concs, nsbKon, 0);
            for (int i = 0; i < trickingSignal.Length; i++)
            {
                trickingSignal[i] +=nsbrmax*trickingSignal2[i];
            }
            return trickingSignal;
        }



        public Plot Plot
        {
            get
            {
                Plot plot = new();

                plot.Title("Not Implemented");



                return plot;
            }
        }


        /// <summary>
        /// Either value changing notifies Plot.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Plot))]
        public double nSBRmax = 0.5;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Plot))]
        [NotifyPropertyChangedFor(nameof(Log10NSVKon))]
        [NotifyPropertyChangedFor(nameof(KD))]
        private double nSBkon = 1000;

        /// <summary>
        /// Log10 editing view of NSBkon, with a range matching Log10NSVKonMin and Log10NSVKonMax.
        /// </summary>
        [Range(1, 7)]
        public double Log10NSVKon
        {
            get => Math.Log10(NSBkon);
            set => NSBkon = Math.Pow(10, value);

        }

        public int Log10NSVKonMin => 1;
        public int Log10NSVKonMax => 7;

        /// <summary>
        /// Output order is log10 kon, log10 koff, log10 NSB kon, binding amplitude, NSB amplitude.
        /// plottingData and plottingKeys hold one entry per phase in phase order.
        /// </summary>
        private static (double konPKInit, double koffPKInit, double Rmax, double relRmax, double konNSBInit) FitCurve(double logkonInit, double logkoffInit, double logkonnsbInit, double[] rawCurve, IReadOnlyList<SampleFlowPhase> phases, int downSample, out double[][] plottingData, out List<(int start, int end, float tear)> plottingKeys, double frameLength = 0.125)
        {
            phases.ToList().Sort((x, y) => x.T0 - y.T0);
            plottingKeys = new();
            List<(List<double> xs,List<double> concs)> generationxs = new();
            List<double> signals = new();
            for (int i = 0; i < phases.Count; i++)
            {
                SampleFlowPhase phase = phases[i];
                List<int> xs = new();
                List<double> concs = new();
                // Each phase gets a separate timeline from T0 to T0 + T4, sampled every downSample
                // frames: zero, a rise to Concentration, a plateau, a fall, then zero until T4.
                for (int j = 0; j < phase.TStart; j += downSample)
                {
                    xs.Add(phase.T0 + j);
                    concs.Add(0);
                }

                for (int j = phase.TStart; j < phase.T1; j += downSample)
                {
                    xs.Add(phase.T0 + j);
                    concs.Add(phase.Concentration * (j - phase.TStart) / (phase.T1 - phase.TStart));
                }

                for (int j = phase.T1; j < phase.TPeak; j += downSample)
                {
                    xs.Add(phase.T0 + j);
                    concs.Add(phase.Concentration);
                }

                for (int j = phase.TPeak; j < phase.T3; j += downSample)
                {
                    xs.Add(phase.T0 + j);
                    concs.Add((phase.Concentration - (phase.Concentration * (j - phase.TPeak)) / (phase.T3 - phase.TPeak)));
                }

                for (int j = phase.T3; j < phase.T4; j += downSample)
                {
                    xs.Add(phase.T0 + j);
                    concs.Add(0);
                }
                // Each phase's baseline is the mean of its own TStart frames from T0, so drift
                // between cycles is removed per phase.
                double tear = Enumerable.Range(phase.T0, phase.TStart).Select(s => rawCurve[s]).Average();
                signals.AddRange(xs.Select(s => (rawCurve[s] - tear)));


                // Stores the phase's frame span and baseline so the fitted curve can be placed
                // back on the raw trace.
                plottingKeys.Add((phase.T0, phase.T0+phase.T4, (float)tear));

                generationxs.Add((xs.Select(s => (s * frameLength)).ToList(), concs));
            }
            double[] signalArr = signals.ToArray();
            // These captured variables keep the amplitudes from the lowest-error evaluation,
            // because the minimizer returns only the three rates.
            double argMinb = double.NaN;
            double argMinNSBb = double.NaN;
            double minsqSum = double.MaxValue;



            (double argMinkon, double argMinkoff, double argMinkonnsb) = FindMinimum.OfFunction((logkon, logkoff, logkonnsb) =>
            {

                // Each phase is simulated in its own call from its own timeline, so no bound
                // response carries between phases. The results are appended in the same order as
                // signals.
                List<double> trickingSignals = new(signalArr.Length);
                List<double> nsbSignals = new(signalArr.Length);

                foreach (var xsrecord in generationxs)
                {
                    double[] trickingSignal = ComputeSignalRatio(xsrecord.xs, xsrecord.concs, Math.Pow(10, logkon), Math.Pow(10, logkoff));
                    trickingSignals.AddRange(trickingSignal); 
                    double[] nsbSignal = ComputeSignalRatio(xsrecord.xs, xsrecord.concs, Math.Pow(10, logkonnsb), 0);
                    nsbSignals.AddRange(nsbSignal);
                }


                double[][] basis = new double[trickingSignals.Count][];
                for (int i = 0; i < trickingSignals.Count; i++)
                {
                    basis[i] = [trickingSignals[i],nsbSignals[i]];
                }

                // For the trial rates, the binding and NSB amplitudes are the linear least-squares
                // weights of the two simulated curves.
                double[] bs = Fit.MultiDim(basis, signalArr);

                double foreSum = 0;
                for (int i = 0; i < signalArr.Length; i++)
                {
                    double foreRet = trickingSignals[i] * bs[0] + nsbSignals[i] * bs[1];
                    foreRet = signals[i] - foreRet;
                    foreSum += foreRet * foreRet;
                }
                // Keeps the amplitudes of the best evaluation so far; the sum is returned for the
                // unconstrained search, which starts at the given log10 rates with a tolerance of
                // 1e-8 and at most 1000 iterations.
                if (foreSum < minsqSum)
                {
                    minsqSum = foreSum;
                    argMinb = bs[0];
                    argMinNSBb = bs[1];
                }

                return foreSum;
            }, logkonInit, logkoffInit, logkonnsbInit, 1e-08, 1000);



            // The final rates are used to recompute each phase's curve, which is scaled by the
            // recorded best amplitudes for plotting.
            List<double[]> pplottingData = new();
            foreach (var xsrecord in generationxs)
            {
                double[] trickingSignal = ComputeSignalRatio(xsrecord.xs, xsrecord.concs, Math.Pow(10, argMinkon), Math.Pow(10, argMinkoff));
                double[] nsbSignal = ComputeSignalRatio(xsrecord.xs, xsrecord.concs, Math.Pow(10, argMinkonnsb), 0);
                double[] finalSignal = new double[trickingSignal.Length];
                for (int i = 0; i < trickingSignal.Length; i++)
                {
                    finalSignal[i] = (trickingSignal[i] * argMinb + nsbSignal[i] * argMinNSBb);
                }

                pplottingData.Add(finalSignal);
            }
            plottingData = pplottingData.ToArray();



            return (argMinkon, argMinkoff, argMinkonnsb, argMinb, argMinNSBb);
        }



        /// <summary>
        /// A first pass at every 32nd frame starts from log10 rates of 3, -3 and 3. Its result
        /// seeds a pass over every frame. Wait and Release are paired through finally.
        /// </summary>
        public override SampleSpotKinetics FitCurve(double[] rawCurve, double[] backgroundCurve, IReadOnlyList<SampleFlowPhase> phases, double frameLength = 0.125)
        {
            MaxWorker.Wait();
            try
            {
                (double logkonInit, double logkoffInit, double logkonnsbInit, _, _) = FitCurve(3, -3, 3, rawCurve, phases, 32, out _, out _, frameLength);
                (double logkon, double logkoff, double logkonnsb, double argBmin, double argNSBmin) = FitCurve(logkonInit, logkoffInit, logkonnsbInit, rawCurve, phases, 1, out double[][] plottingData, out List<(int start, int end, float tear)> plottingKeys, frameLength);
                // Rates are stored as negated log10 values. Each plotting entry pairs a phase's
                // span and baseline with its fitted curve at the same index.
                return new()
                {
                    PKOn1 = (float)-logkon,
                    PKOff1 = (float)-logkoff,
                    RMax = (float)argBmin,
                    PlottingData = Enumerable.Range(0, plottingKeys.Count).Select(s => (plottingKeys[s].start, plottingKeys[s].end, plottingKeys[s].tear, plottingData[s].Select(ss => (float)ss ).ToArray())).ToList(),

                };
            }
            catch (Exception)
            {
                // Any exception during fitting returns the shared dummy result.
                return SampleSpotKinetics.dummy;
            }
            finally
            {
                MaxWorker.Release();
            }
        }
    }

}
