/*
 * Fits a single-cycle titration, where all injections run as one continuous trace, to a 1:1
 * binding curve plus a nonspecific binding term. The term has its own on rate and no off rate. One
 * concentration timeline is built across all phases, and one baseline taken from the first phase
 * is subtracted. The private FitCurve searches the three log10 rates within fixed bounds. For each
 * trial set of rates, the two amplitudes are solved by linear least squares. The public FitCurve
 * runs a coarse pass to seed a full-resolution pass, then cuts the fitted curve into one plotting
 * segment per phase.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.RootFinding;
using WeltaDor;
using ScottPlot;
using ScottPlot.Plottables;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace WelreDor.BindingModels
{
    public partial class KineticTitrationNSBDataModel : KineticTitrationDataModel
    {

        public override string ModelName => "1:1 NSB KT";

        public override string ModelDescription => "On top of basic binding Non Specific Binding (NSB) is model with a standalone Kon and Rmax, Koff of NSB is considered infinitly small";




        /// <summary>
        /// Adds the 1:1 curve to nsbrmax times a second curve built from nsbKon with a zero off
        /// rate, so the nonspecific part only accumulates and never dissociates.
        /// </summary>
        public static double[] ComputeSignalRatio(IReadOnlyList<double> xs, IReadOnlyList<double> concs, double kon, double koff, double nsbKon, double nsbrmax)
        {
            double[] trickingSignal = BasicBindingDataModel.ComputeSignalRatio(xs, concs, kon, koff);
            double[] nSBCurve = BasicBindingDataModel.ComputeSignalRatio( xs, concs, nsbKon, 0);
            for (int i = 0; i < trickingSignal.Length; i++)
            {
                trickingSignal[i] += nsbrmax * nSBCurve[i];
            }
            return trickingSignal;
        }

        /// <summary>
        /// Rebuilt on every read: the concentration timeline scaled by MaxConcentrationMolar is
        /// drawn dashed, and the simulated response is drawn in the same color.
        /// </summary>
        public Plot Plot
        {
            get
            {
                Plot plot = new();
                (List<double> xs, List<double> conc) = GenerateConcentrationCurve(this);

                
                SignalXY concPlot = plot.Add.SignalXY(xs.ToArray() , conc.Select(s=> (s / MaxConcentrationMolar)).ToArray());
                concPlot.LinePattern = LinePattern.Dashed;
                double[] curveRatio = ComputeSignalRatio(xs, conc, Kon, Koff, NSBkon, NSBRmax);
                SignalXY trickplot = plot.Add.SignalXY(xs.ToArray(), curveRatio);
                trickplot.Color = concPlot.Color;
                return plot;
            }
        }


        /// <summary>
        /// Changing either NSB parameter raises a change notification for Plot so the preview
        /// redraws.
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
        /// Log10 view of NSBkon for editing; the getter and setter convert both ways, and the 1 to
        /// 7 range matches Log10NSVKonMin and Log10NSVKonMax.
        /// </summary>
        [Range(1,7)]
        public double Log10NSVKon
        {
            get => Math.Log10(NSBkon);
            set => NSBkon = Math.Pow(10, value);

        }

        public int Log10NSVKonMin => 1;
        public int Log10NSVKonMax => 7;

        /// <summary>
        /// Returns, in order, log10 kon, log10 koff, log10 NSB kon, the binding amplitude and the
        /// NSB amplitude. It also outputs the baseline-subtracted signal, the lowest-error fitted
        /// curve and the baseline value.
        /// </summary>
        private static (double konPKInit, double koffPKInit, double Rmax, double relRmax, double konNSBInit) FitCurve(double logkonInit, double logkoffInit, double logkonnsbInit, double[] rawCurve, IReadOnlyList<SampleFlowPhase> phases, int downSample, out double[] tearedCurve, out double[] fittedCurve, out double tearValue, double frameLength = 0.125)
        {
            phases = phases.OrderBy(p => p.T0).ToList();

            List<int> xs = new();

            List<double> concs = new();
            // Every downSample-th frame gets a concentration: zero before TStart, a rise from
            // TStart to T1, a plateau to TPeak, a fall to T3, then zero.
            for (int i = 0; i < phases.Count; i++)
            {
                SampleFlowPhase phase = phases[i];

                for (int j = 0; j < phase.TStart; j += downSample)
                {
                    xs.Add(phase.T0 + j);
                    concs.Add(0);
                }

                // With TStart 10, T1 20 and Concentration 100, frame 15 gets 100 * 5 / 10 = 50.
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
                if (i == phases.Count - 1)
                {
                    for (int j = phase.T3; j < phase.T4; j += downSample)
                    {
                        xs.Add(phase.T0 + j);
                        concs.Add(0);
                    }
                }
                else
                {
                    // The gap is filled with zeros up to the next phase's T0, so the timeline
                    // stays continuous and bound response carries into the next injection. Only
                    // the last phase stops at T4.
                    for (int j = phase.T3; (phase.T0 + j) < phases[i + 1].T0; j += downSample)
                    {
                        xs.Add(phase.T0 + j);
                        concs.Add(0);
                    }
                }
            }
            // Frame indices become times; frame 800 with frameLength 0.125 gives 100.
            double[] xsArry = xs.Select(s => (s * frameLength)).ToArray();

            // Averages the TStart frames starting at the first phase's T0, giving one baseline
            // that is subtracted from every sample.
            double tear = Enumerable.Range(phases[0].T0, phases[0].TStart).Select(s => rawCurve[s]).Average();
            tearValue = tear;
            double[] signals = xs.Select(s => (rawCurve[s] - tear)).ToArray();
            tearedCurve = signals;


            Func<Vector<double>, double> errorFunc;
            double argMinb = double.NaN;
            double argMinnsb = double.NaN;
            double[] argMinCurve = new double[xsArry.Length];
            double minsqSum = double.MaxValue;
            // The rates arrive as log10 values. The two model curves become the columns of a
            // least-squares fit against the signal, so only the rates are searched, and the sum of
            // squared residuals is returned.
            errorFunc = (vec) =>
            {
                double[] trickingSignal = BasicBindingDataModel.ComputeSignalRatio(xsArry, concs, Math.Pow(10, vec[0]), Math.Pow(10, vec[1]));
                double[] nSBCurve = BasicBindingDataModel.ComputeSignalRatio(xsArry, concs, Math.Pow(10, vec[2]), 0);
                double[] bs = new double[2];

                double[][] basis = new double[trickingSignal.Length][];
                for (int i = 0; i < trickingSignal.Length; i++)
                {
                    basis[i] = [trickingSignal[i], nSBCurve[i]];
                }
                bs = Fit.MultiDim(basis, signals);

                double foreSum = 0;
                double[] totalApprox = new double[trickingSignal.Length];
                for (int i = 0; i < signals.Length; i++)
                {
                    totalApprox[i] = trickingSignal[i] * bs[0] + nSBCurve[i] * bs[1];
                    double temp = signals[i] - totalApprox[i];
                    foreSum += temp * temp;
                }
                // The minimizer returns only the rate vector, so the amplitudes and curve of the
                // lowest-error evaluation are captured here.
                if (foreSum < minsqSum)
                {
                    minsqSum = foreSum;
                    argMinCurve = totalApprox;
                    argMinb = bs[0];
                    argMinnsb = bs[1];
                }

                return foreSum;
            };








            var builder = Vector<double>.Build;
            Vector<double> forceEqXB = builder.DenseOfArray(new double[] { logkonInit, logkoffInit, logkonnsbInit });

            // Bounds in log10 space: kon from 0 to 7, koff from -7 to 0 and NSB kon from 0 to 10.
            Vector<double> forceEqXB2 = builder.DenseOfArray(new double[] { 0, -7,0 });
            Vector<double> forceTop2 = builder.DenseOfArray(new double[] { 7, 0,10 });
            var curveFitResult = FindMinimum.OfFunctionConstrained(errorFunc, forceEqXB2, forceTop2, forceEqXB, 1e-05, 1e-05, 1e-05, 5000);

            fittedCurve = argMinCurve ?? new double[signals.Length];
            return (curveFitResult[0], curveFitResult[1], curveFitResult[2], argMinb, argMinnsb);

        }


        public override SampleSpotKinetics FitCurve(double[] rawCurve, double[] backgroundCurve, IReadOnlyList<SampleFlowPhase> phases, double frameLength = 0.125)
        {
            // Wait is matched by Release in finally, so every path that passed Wait releases,
            // including a failed fit.
            MaxWorker.Wait();
            try
            {
                (double konPKInit, double koffPKInit, double konNSBInit, _, _) = FitCurve(3.5, -3.5, 0, rawCurve, phases, 32, out _, out _, out _, frameLength);
                (double konPKFine, double koffPKFine, double konNSBFine, double argBmin, double argNSBmin) = FitCurve(konPKInit, koffPKInit, konNSBInit, rawCurve, phases, 1, out _, out double[] fittedCurve, out double tear, frameLength);
                // Log10 rates are negated into p values; a log10 kon of 5 is stored as -5.
                SampleSpotKinetics skn = new()
                {
                    PKOn1 = (float)-konPKFine,
                    PKOff1 = (float)-koffPKFine,
                    RMax = (float)argBmin,
                };
                List<SampleFlowPhase> phasesList = phases.ToList();
                phasesList.Sort((x, y) => x.T0 - y.T0);
                int startingOffset = phases.Min(s => (s.T0));
                for (int i = 0; i < phasesList.Count; i++)
                {
                    int offsetStart = phasesList[i].T0;
                    // Segments run from one phase's T0 to the next T0 inclusive. The last segment
                    // runs to the final fitted point. With T0s of 100 and 400 and 600 points, the
                    // segments cover indices 0 to 300 and 300 to 599.
                    int offsetEnd = i < phasesList.Count - 1 ? phasesList[i + 1].T0 : fittedCurve.Length - 1 + startingOffset;
                    int start = offsetStart  - startingOffset;
                    int end = (offsetEnd )  - startingOffset;

                    skn.PlottingData.Add((offsetStart, offsetEnd , (float)tear,
                        Enumerable.Range(start, end - start + 1).Select(s => (float)fittedCurve[s]).ToArray()));
                }
                return skn;
            }
            catch (Exception)
            {
                // Any exception during fitting yields the shared dummy result instead of
                // propagating.
                return SampleSpotKinetics.dummy;
            }
            finally
            {
                MaxWorker.Release();
            }
        }
    }

}
