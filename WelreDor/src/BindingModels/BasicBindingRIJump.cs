/*
 * Fits one-to-one binding kinetics to a raw sensor curve that is split into flow phases. For each
 * phase, the private FitCurve builds a concentration profile and a baseline-subtracted signal. It
 * then minimises the squared error of a model made of a binding curve, a refractive-index term
 * that follows the injected fraction and a baseline drift, all scaled by a least-squares
 * amplitude. The public FitCurve runs a coarse pass on downsampled frames, then a full-resolution
 * pass seeded with the coarse result, and packs the rates, amplitude, peak signal and fitted
 * curves into a SampleSpotKinetics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;
using static MathNet.Numerics.FindMinimum;
using static MathNet.Numerics.Fit;
using MathNet.Numerics;
using WeltaDor;

namespace WelreDor.BindingModels
{
    public class BasicBindingRIJump : BasicBindingDataModel
    {
        #region Public Methods

        public override String ModelName => "1:1 RI Jump";

        public override string ModelDescription => "1:1 binding equilibrium analysis";

        /// <summary>
        /// Returns log10 rates, drift, refractive-index jump and the fitted amplitude. The plotting
        /// outputs are one fitted curve per phase in baseline-subtracted units, plus a key of
        /// (start frame, end frame, baseline) for each curve.
        /// </summary>
        static (double logkon, double logkoff, double baselineShift, double riJump, double rMax) FitCurve(double logkonInit, double logkoffInit, double baselineShiftInit, double riJumpInit, double[] rawCurve, IReadOnlyList<SampleFlowPhase> phases, int downSample, out double[][] plottingData, out List<(int, int, float)> plottingKeys, double frameLength = 0.125)
        {
            var orderedPhases = phases.ToList();
            orderedPhases.Sort((x, y) => x.T0 - y.T0);

            plottingKeys = [];
            var generationxs = new List<(List<double>, List<double>, List<double>)>();
            var signals = new List<double>();

            // Sample index within a phase where the ramp-down begins. It is recorded for every
            // phase, and the model uses each phase's own value.
            int dissociationStart = -1;
            var dissociationStarts = new List<int>();
            for (int i = 0; i < phases.Count; i++)
            {
                var phase = phases[i];

                var generation = new List<int>();
                var concentrations = new List<double>();
                var conversionRates = new List<double>();

                for (int t = 0; t < phase.TStart; t += downSample)
                {
                    generation.Add(phase.T0 + t);
                    concentrations.Add(0);
                    conversionRates.Add(0);
                }
                // Concentration rises linearly during injection. For example, with TStart=10,
                // T1=30 and t=20, conv is 0.5, so the concentration is half of the phase
                // concentration.
                for (int t = phase.TStart; t < phase.T1; t += downSample)
                {
                    generation.Add(phase.T0 + t);
                    var conv = (t - phase.TStart) / (double)(phase.T1 - phase.TStart);
                    concentrations.Add(phase.Concentration * conv);
                    conversionRates.Add(conv);
                }
                // Plateau at full concentration until TPeak, where dissociation starts.
                for (int t = phase.T1; t < phase.TPeak; t += downSample)
                {
                    generation.Add(phase.T0 + t);
                    concentrations.Add(phase.Concentration);
                    conversionRates.Add(1);
                }
                dissociationStart = generation.Count;
                dissociationStarts.Add(dissociationStart);
                // Linear ramp back to zero. At t=TPeak conv is 1, and it approaches 0 as t nears
                // T3.
                for (int t = phase.TPeak; t < phase.T3; t += downSample)
                {
                    generation.Add(phase.T0 + t);
                    var conv = 1 - (t - phase.TPeak) / (double)(phase.T3 - phase.TPeak);
                    concentrations.Add(phase.Concentration * conv);
                    conversionRates.Add(conv);
                }
                for (int t = phase.T3; t < phase.T4; t += downSample)
                {
                    generation.Add(phase.T0 + t);
                    concentrations.Add(0);
                    conversionRates.Add(0);
                }

                // The baseline is the mean of the first TStart frames of the phase. TStart must be
                // positive, or Average throws on the empty range.
                var baseline = Enumerable.Range(phase.T0, phase.TStart).Select(s => rawCurve[s]).Average();
                signals.AddRange(generation.Select(s => rawCurve[s] - baseline));
                plottingKeys.Add((phase.T0, phase.T0 + phase.T4, (float)baseline));
                // Frame indices become seconds here. For example, frame 80 at 0.125 s per frame is
                // 10 s.
                generationxs.Add(([.. generation.Select(s => s * frameLength)], concentrations, conversionRates));
            }
            var signalArr = signals.ToArray();

            var argMinb = Double.NaN;
            var minsqSum = Double.MaxValue;
            (double logkon, double logkoff, double baselineShift, double riJump) result = FindMinimum.OfFunction((double logkon, double logkoff, double baselineShift, double rijump) =>
            {
                var compiled = new List<double>(signalArr.Length);
                var phaseIndex = 0;
                foreach (var generationx in generationxs)
                {
                    var phaseDissociationStart = dissociationStarts[phaseIndex++];
                    // Rates are searched in log10 space and turned back into linear values for the
                    // model.
                    var x = ComputeSignalRatio(generationx.Item1, generationx.Item2, Math.Pow(10, logkon), Math.Pow(10, logkoff));
                    for (int i = 0; i < x.Length; i++)
                    {
                        // The refractive-index jump is proportional to the current injected
                        // fraction, so it appears and vanishes with the sample plug.
                        x[i] += rijump * generationx.Item3[i];
                    }
                    // Drift grows linearly from 0 to baselineShift before dissociationStart and
                    // stays constant after it. For example, with dissociationStart=100, index 50
                    // gets half the shift.
                    for (int i = 0; i < phaseDissociationStart; i++)
                    {
                        x[i] += baselineShift * i / phaseDissociationStart;
                    }
                    for (int i = phaseDissociationStart; i < x.Length; i++)
                    {
                        x[i] += baselineShift;
                    }
                    compiled.AddRange(x);
                }
                // The amplitude b is solved exactly for each trial instead of being searched. The
                // drift and jump terms are therefore scaled by it as well.
                var b = LineThroughOrigin(compiled.ToArray(), signalArr);

                double sqSum = 0;
                for (int i = 0; i < signalArr.Length; i++)
                {
                    var s = compiled[i] * b;
                    s = signals[i] - s;
                    sqSum += s * s;
                }

                // The minimiser returns only the four parameters, so the amplitude from the best
                // evaluation is kept here and becomes rMax.
                if (sqSum < minsqSum)
                {
                    minsqSum = sqSum;
                    argMinb = b;
                }

                return sqSum;
            }, logkonInit, logkoffInit, baselineShiftInit, riJumpInit);
            // Rebuilds the model at the best parameters and scales it by that amplitude. The
            // result is one array for each phase, in phase order.
            plottingData = [.. generationxs.Select((s, phaseIdx) =>
            {
                var bindingCurve = ComputeSignalRatio(s.Item1, s.Item2, Math.Pow(10, result.logkon), Math.Pow(10, result.logkoff));
                for (int i = 0; i < bindingCurve.Length; i++)
                {
                    bindingCurve[i] += result.riJump * s.Item3[i];
                }
                for (int i = 0; i < dissociationStarts[phaseIdx]; i++)
                {
                    bindingCurve[i] += result.baselineShift * i / dissociationStarts[phaseIdx];
                }
                for (int i = dissociationStarts[phaseIdx]; i < bindingCurve.Length; i++)
                {
                    bindingCurve[i] += result.baselineShift;
                }
                return bindingCurve;
            }).Select(s => s.Select(ss => ss * argMinb).ToArray())];

            return (result.logkon, result.logkoff, result.baselineShift, result.riJump, argMinb);
        }

        public override SampleSpotKinetics FitCurve(double[] rawCurve, double[] backgroundCurve, IReadOnlyList<SampleFlowPhase> phases, double frameLength = 0.125 /* 8 fps*/)
        {
            // Released in finally, so an exception during fitting never leaves it held.
            MaxWorker.Wait();
            try
            {
                // Coarse pass on every 32nd frame, starting from kon=10^3 and koff=10^-3.
                var init = FitCurve(3, -3, .1, .2, rawCurve, phases, 32, out _, out _, frameLength); //Save on computation time.
                // The full-data pass starts from the coarse optimum, which keeps the costly
                // evaluations near the answer.
                var result = FitCurve(init.logkon, init.logkoff, init.baselineShift, init.riJump, rawCurve, phases, downSample: 1 /* consider full data*/, out var plottingData, out var plottingKeys, frameLength);

                // pK values are the negated log10 rates, so kon=10^3 gives PKOn1=-3. Signal is the
                // largest raw value over frames T0+T2 to T0+T3 across all phases.
                var kinetics = new SampleSpotKinetics()
                {
                    PKOn1 = -(float)result.logkon,
                    PKOff1 = -(float)result.logkoff,
                    RMax = (float)result.rMax,
                    Signal = (float)phases.Max(p => rawCurve.Skip(p.T0 + p.T2).Take(p.T3 - p.T2).Max()),
                    PlottingData = [.. Enumerable.Range(0, plottingKeys.Count).Select(s => (plottingKeys[s].Item1, plottingKeys[s].Item2, plottingKeys[s].Item3, plottingData[s].Select(ss => (float)ss).ToArray()))]
                };
                // Fit quality is computed against the raw curve after the kinetics are filled in.
                kinetics.ComputeFitQuality(rawCurve);
                return kinetics;
            }
            finally
            {
                MaxWorker.Release();
            }
        }
        #endregion
    }
}
