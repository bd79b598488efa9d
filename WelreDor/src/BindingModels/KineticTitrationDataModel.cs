/*
 * Models kinetic titration, where increasing concentrations are injected one after another without
 * regeneration, under 1:1 binding. GenerateConcentrationCurve builds a simulated
 * concentration-time profile that Plot overlays with the model response for the current Kon and
 * Koff. The private FitCurve turns measured phase timings into a concentration profile, removes
 * the baseline and searches bounded log10 kon and log10 koff, solving the response scale in closed
 * form at each trial. The public FitCurve runs a coarse pass and then a full one, bounds koff by a
 * regeneration-based minimum and writes rates, scale, signal and plot segments into the result
 * while holding a MaxWorker slot.
 */
namespace WelreDor.BindingModels;

using System;
using System.Collections.Generic;
using MathNet.Numerics;
using System.Linq;
using WeltaDor;

public class KineticTitrationDataModel : BasicBindingDataModel
{
    public override string ModelName => "1:1 KT";

    public override string ModelDescription => "Same as basic binding model, No regeneration between samples (Kinetic Titration, KT)";

    public override bool IsKineticTitration => true;

    public KineticTitrationDataModel()
    {
        // Six injections per series by default; GenerateConcentrationCurve loops this many times.
        DilutionNumber = 6;
    }

    /// <summary>
    /// Returns parallel time and concentration lists, each 1 + SimulationSteps·(1 +
    /// 4·DilutionNumber) points long, starting with a single zero point.
    /// </summary>
    public static (List<double> x, List<double> y) GenerateConcentrationCurve(
        AbstractBindingDataModel model)
    {
        var x = new List<double>() { 0 };
        var y = new List<double>() { 0 };
        // Baseline points end exactly at BaslineDuration because s + 1 runs from 1 to
        // SimulationSteps.
        x.AddRange(Enumerable.Range(0, model.SimulationSteps).Select(s => 1.0 * (s + 1) * model.BaslineDuration / model.SimulationSteps));
        y.AddRange(Enumerable.Range(0, model.SimulationSteps).Select(s => 0.0));

        for (var i = 0; i < model.DilutionNumber; i++)
        {
            // compute target concentration
            var targetConc = model.MaxConcentrationMolar * Math.Pow(model.DilutionFactor, model.DilutionNumber - 1 - i);
            // 0 -> target
            {
                // Each segment continues from the last time already added, so segments chain
                // without a repeated point.
                var x_current = x.Last();
                x.AddRange(Enumerable.Range(0, model.SimulationSteps).Select(s => 1.0 * (s + 1) * model.RiseTime / model.SimulationSteps + x_current));
            }
            // associate phase
            {
                var x_current = x.Last();
                x.AddRange(Enumerable.Range(0, model.SimulationSteps).Select(s => 1.0 * (s + 1) * model.AssociationDuration / model.SimulationSteps + x_current));
            }
            // lower
            {
                var x_current = x.Last();
                x.AddRange(Enumerable.Range(0, model.SimulationSteps).Select(s => 1.0 * (s + 1) * model.DropTime / model.SimulationSteps + x_current));
            }
            // dissociate phase
            {
                var x_current = x.Last();
                x.AddRange(Enumerable.Range(0, model.SimulationSteps).Select(s => 1.0 * (s + 1) * model.DissociationDuration / model.SimulationSteps + x_current));
            }
            // 0 -> target
            y.AddRange(Enumerable.Range(0, model.SimulationSteps).Select(s => 1.0 * (s + 1) * targetConc / model.SimulationSteps));
            // associate phase
            y.AddRange(Enumerable.Range(0, model.SimulationSteps).Select(s => targetConc));
            // lower
            y.AddRange(Enumerable.Range(0, model.SimulationSteps).Select(s => targetConc - 1.0 * (s + 1) * (targetConc) / model.SimulationSteps));
            // dissociate phase
            y.AddRange(Enumerable.Range(0, model.SimulationSteps).Select(s => 0.0));
        }
        return (x, y);
    }
    public override ScottPlot.Plot Plot
    {
        get
        {
            var plt = new ScottPlot.Plot();
            var (x, y) = GenerateConcentrationCurve(this);
            // Concentration is drawn dashed and divided by MaxConcentrationMolar so it shares the
            // axis with the simulated response, which is drawn in the same color.
            var sigPlot = plt.Add.SignalXY(x.ToArray(), y.Select(s => s / MaxConcentrationMolar).ToArray());
            sigPlot.LinePattern = ScottPlot.LinePattern.Dashed;
            plt.Add.SignalXY(x.ToArray(), ComputeSignalRatio(x, y, Kon, Koff)).Color = sigPlot.Color;
            return plt;
        }
    }
    /// <summary>
    /// Returns the best log10 kon, log10 koff and response scale; fittedCurve holds scale times
    /// model only at the frames selected by downSample.
    /// </summary>
    private static (double, double, double) FitCurve(
        double logkonInit,
        double logkoffInit,
        double[] rawCurve,
        IReadOnlyList<SampleFlowPhase> phases,
        int downSample,
        out double[] tearedCurve,
        out double[] fittedCurve,
        out double tearValue,
        double frameLength = 0.125)
    {
        {
            // generate concentration curve
            phases = phases.OrderBy(p => p.T0).ToList();
            var FrameIndexList = new List<int>();
            var ConcentrationList = new List<double>();
            for (var phaseIndex = 0; phaseIndex < phases.Count; phaseIndex++)
            {
                var phase = phases[phaseIndex];
                for (var s = 0; s < phase.TStart; s += downSample)
                {
                    FrameIndexList.Add(phase.T0 + s);
                    ConcentrationList.Add(0);
                }
                for (var s = phase.TStart; s < phase.T1; s += downSample)
                {
                    FrameIndexList.Add(phase.T0 + s);
                    ConcentrationList.Add(
                        phase.Concentration * (s - phase.TStart) / (phase.T1 - phase.TStart));
                }
                for (var s = phase.T1; s < phase.TPeak; s += downSample)
                {
                    FrameIndexList.Add(phase.T0 + s);
                    ConcentrationList.Add(phase.Concentration);
                }
                for (var s = phase.TPeak; s < phase.T3; s += downSample)
                {
                    FrameIndexList.Add(phase.T0 + s);
                    ConcentrationList.Add(
                        phase.Concentration - phase.Concentration * (s - phase.TPeak) / (phase.T3 - phase.TPeak));
                }
                if (phaseIndex == phases.Count - 1)
                {
                    for (var s = phase.T3; s < phase.T4; s += downSample)
                    {
                        FrameIndexList.Add(phase.T0 + s);
                        ConcentrationList.Add(0);
                    }
                }
                else
                {
                    // Earlier phases' washes stop at the next phase's T0, so each frame is listed
                    // once; only the last phase extends to T4.
                    for (var s = phase.T3; phase.T0 + s < phases[phaseIndex + 1].T0; s += downSample)
                    {
                        FrameIndexList.Add(phase.T0 + s);
                        ConcentrationList.Add(0);
                    }
                }
            }
            // separate time and conc
            var xs = FrameIndexList.Select(s => s * frameLength).ToArray();
            var concs = ConcentrationList;
            // remove teared signal
            var tear = Enumerable.Range(phases[0].T0, phases[0].TStart).Select(s => rawCurve[s]).Average();
            tearValue = tear;
            var signals = FrameIndexList.Select(s => rawCurve[s] - tear).ToArray();
            tearedCurve = signals;

            double argMinb = double.NaN;
            double[] argMinCurve = null;
            // Objective function to minimize if model error
            double minsqSum = double.MaxValue;
            var F = (MathNet.Numerics.LinearAlgebra.Vector<double> param) =>
            {
                // compute curve from parameter
                var kon = param[0];
                var koff = param[1];
                var curve = ComputeSignalRatio(xs, concs, Math.Pow(10, kon), Math.Pow(10, koff));
                // b value fitting
                var b = MathNet.Numerics.Fit.LineThroughOrigin(curve, signals);

                // compute SumOfSquare
                var sqSum = 0.0;
                for (var i = 0; i < signals.Length; i++)
                {
                    var x = curve[i] * b;
                    x = signals[i] - x;
                    sqSum += (x) * (x);
                }
                // record adjustable parameters
                if (sqSum < minsqSum)
                {
                    minsqSum = sqSum;
                    argMinb = b;
                    argMinCurve = curve;
                }
                // return residual sum of squares
                return sqSum;
            };
            // bounding the fitting area
            var MathNetVectorBuilder = MathNet.Numerics.LinearAlgebra.Vector<double>.Build;
            // Search box is log10 kon 2 to 7 and log10 koff −7 to −2; both start points used by
            // the public FitCurve lie inside it.
            var mindata = MathNetVectorBuilder.DenseOfArray(new[] { 2.0, -7.0 });
            var maxdata = MathNetVectorBuilder.DenseOfArray(new[] { 7.0, -2.0 });
            var x0 = MathNetVectorBuilder.DenseOfArray(new[] { logkonInit, logkoffInit });
            // perform fitting
            var funcMinArg = MathNet.Numerics.FindMinimum.OfFunctionConstrained(F, mindata, maxdata, x0, 1e-5, 1e-5, 1e-5, 5000);
            fittedCurve = argMinCurve!.Select(s => s * argMinb).ToArray();
            return (funcMinArg[0], funcMinArg[1], argMinb);
        }
    }
    public override SampleSpotKinetics FitCurve(
        double[] rawCurve,
        double[] backgroundCurve,
        IReadOnlyList<SampleFlowPhase> phases,
        double frameLength = 0.125)
    {
        // Holds a MaxWorker slot for the whole fit; there is no catch, so exceptions reach the
        // caller after the slot is released.
        MaxWorker.Wait();
        try
        {

            // 初始化sample类
            var r = new SampleSpotKinetics();
            
            // merge minibuffer wash with sample wash
            var phases_combined = phases.ToList();
            phases_combined.Sort((x, y) => x.T0 - y.T0);
            // 1. fit 1:1 model
            // - first, using down sampled curve, no sample content during washing after the ktData
            var (e0, l0, b0) = FitCurve(3.5, -3.5, rawCurve, phases, 32, out var curveTeared_combined, out var fittedCurve_combined,
                out var tearedValue, frameLength);
            // - second, using full curve
            var (e, l, b) = FitCurve(e0, l0, rawCurve, phases, 1, out var curveTeared,
                out var fittedCurve,
                out var tearedValueFull, frameLength);

            var FP0 = phases_combined.First();
            var FP1 = phases_combined.Last();
            // Uses the earliest and latest phases of the sorted list; the returned log value is
            // stored as Regeneration and sig becomes Signal.
            var log_r1 = ComputeRegenerationResidual(rawCurve, FP0, FP1, out var t0, out var tr, out var sig);
            // phase_1 phase_3, final wash
            var log_r1_theoretial = ComputeTheoreticalMinLog10Koff(sig, tr, (FP1.T4 - FP1.T3) * frameLength);


            // 2. write into result
            r.PKOn1 = (float) (-e);
            // The larger of the bound and the fitted log koff is negated, e.g. bound −4.3 and fit
            // −5 give 4.3, so a fitted off rate below the bound is not reported. Without a bound
            // (NaN) the fitted off rate stands.
            r.PKOff1 = (float) (-(double.IsNaN(log_r1_theoretial) ? l : Math.Max(log_r1_theoretial, l)));
            r.RMax = (float) b;
            r.Signal = (float) sig;
            r.Regeneration = (float) log_r1;


            // 3. plot results
            var oriPhaseStarts = phases.Select(s => s.T0).Min();
            foreach (var (phaseIndex, phase) in phases_combined.Index())
            {
                var plotPhaseBegin = phase.T0;
                var plotPhaseEnd = phaseIndex < phases_combined.Count - 1
                    ? phases_combined[phaseIndex + 1].T0
                    : fittedCurve.Length - 1 + oriPhaseStarts;
                var plotBegin = plotPhaseBegin - oriPhaseStarts;
                var plotEnd = plotPhaseEnd - oriPhaseStarts;
                r.PlottingData.Add((plotPhaseBegin, plotPhaseEnd, (float) tearedValueFull,
                    Enumerable.Range(plotBegin, plotEnd - plotBegin + 1).Select(s => (float) fittedCurve[s]).ToArray()));
            }
            r.ComputeFitQuality(rawCurve);
            return r;
        }
        finally
        {
            MaxWorker.Release();
        }
    }
}
