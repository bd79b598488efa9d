/*
 * Fits a 1:1 binding model plus a linear baseline drift to a kinetic titration curve. The private
 * FitCurve builds a piecewise concentration profile from the phase timings and subtracts the
 * pre-injection baseline. It then searches log10 kon and log10 koff, solving response scale and
 * drift slope by linear least squares at each trial. The public FitCurve runs that search twice,
 * first on every 32nd frame and then on every frame starting from the coarse result, and falls
 * back to the drift-free parent fit when the coarse scale is negative. It then derives a lower
 * bound on the off rate from baseline noise and fills the result and per-phase plot segments while
 * holding one MaxWorker slot.
 */
namespace WelreDor.BindingModels;
using System;
using System.Collections.Generic;
using MathNet.Numerics;
using System.Linq;
using WeltaDor;

public class KineticTitrationBaselineDriftDataModel : KineticTitrationDataModel
{
    public override string ModelName => "1:1 KT Drift";

    public override string ModelDescription => "A linearly drifting basline is considered on top of KT model";

    public override bool IsKineticTitration => false;

    /// <summary>
    /// Returns the best log10 kon, log10 koff, response scale and drift slope; the curve outputs
    /// cover only the frames selected by downSample, so their length and indexing shrink with it.
    /// </summary>
    private static (double, double, double, double) FitCurve(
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
            phases = phases.OrderBy(x => x.T0).ToList();
            var FrameIndexList = new List<int>();
            var ConcentrationList = new List<double>();
            for (var phaseIndex = 0; phaseIndex < phases.Count; phaseIndex++)
            {
                var phase = phases[phaseIndex];
                // Frames from T0 up to TStart carry zero concentration; each loop steps by
                // downSample, so with downSample 32 and TStart 100 the offsets 0, 32, 64 and 96
                // are kept.
                for (var s = 0; s < phase.TStart; s += downSample)
                {
                    FrameIndexList.Add(phase.T0 + s);
                    ConcentrationList.Add(0);
                }
                for (var s = phase.TStart; s < phase.T1; s += downSample)
                {
                    FrameIndexList.Add(phase.T0 + s);
                    // Linear ramp from 0 at TStart toward Concentration at T1, e.g. Concentration
                    // 10, TStart 20, T1 60 and s 40 give 5.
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
                // Only the last phase's wash runs to T4; earlier washes stop at the next phase's
                // T0 so no frame is listed twice.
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

            double argMinb = double.NaN, argMinnsb = double.NaN;
            double[] argMinCurve = new double[xs.Length];
            double minsqSum = double.MaxValue;
            // Unbounded search over log10 kon and log10 koff with tolerance 1e-8 and at most 5000
            // iterations; rates enter the model as powers of ten.
            var funcMinArg = FindMinimum.OfFunction(
                (logkon, logkoff) =>
                {
                    // Fitting b
                    var curve = ComputeSignalRatio(xs, concs, Math.Pow(10, logkon), Math.Pow(10, logkoff));
                    var bns = new double[2];
                    // Each row pairs the model curve with the sample index, and Fit.MultiDim
                    // without intercept gives signal ≈ bns[0]·curve + bns[1]·i, so the drift slope
                    // is per kept sample, e.g. per 32 frames when downSample is 32.
                    var inputs = new double[curve.Length][];
                    for (var i = 0; i < curve.Length; i++)
                        inputs[i] = new[] { curve[i], i };
                    bns = MathNet.Numerics.Fit.MultiDim(inputs, signals, false,
                        MathNet.Numerics.LinearRegression.DirectRegressionMethod.QR);


                    // compute SumOfSquare
                    var sqSum = 0.0;
                    var residual = new double[curve.Length];

                    for (var i = 0; i < signals.Length; i++)
                    {
                        // Holds the model prediction including drift, not the residual; it becomes
                        // fittedCurve when this trial is the best so far.
                        residual[i] = curve[i] * bns[0] + i * bns[1];
                        var x = signals[i] - residual[i];
                        sqSum += (x) * (x);
                    }

                    // record adjustable parameters
                    if (sqSum < minsqSum)
                    {
                        minsqSum = sqSum;
                        argMinb = bns[0];
                        argMinnsb = bns[1];
                        argMinCurve = residual;
                    }

                    // return residual sum of squares
                    return sqSum;
                },
                logkonInit,
                logkoffInit,
                1e-8,
                5000);
            fittedCurve = argMinCurve ?? new double[signals.Length];
            return (funcMinArg.Item1, funcMinArg.Item2, argMinb, argMinnsb);
        }
    }
    public override SampleSpotKinetics FitCurve(
    double[] rawCurve,
    double[] backgroundCurve,
    IReadOnlyList<SampleFlowPhase> phases,
    double frameLength = 0.125)
    {
        // Takes a MaxWorker slot; the finally below gives it back on every path.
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
        var (e0_combined, l0, b0, ns0) = FitCurve(3, -3, rawCurve, phases, 32, out var curveTeared_combined, out var fittedCurve_combined,
            out var tearedValue, frameLength);
        // negative b0 value, fall back to the KT model fit
        if(b0 < 0)
        {
            // The slot is released first because the parent FitCurve takes its own; re-acquiring
            // afterwards keeps the outer finally's release balanced, and any exception the parent
            // throws reaches the catch below.
            MaxWorker.Release();
            try
            {
                return base.FitCurve(rawCurve, backgroundCurve, phases_combined, frameLength);
            }
            finally
            {
                MaxWorker.Wait();
            }
        }
        // - second, using full curve
        var (e, l, b, ns) = FitCurve(e0_combined, l0, rawCurve, phases, 1, out var curveTeared,
            out var fittedCurve,
            out var tearedValueFull, frameLength);

        var FP0 = phases_combined.First();
        var FP1 = phases_combined.Last();
        // full association-wash curve
        var tslist = rawCurve.Skip(FP0.T0 + FP0.T1 / 3).Take(FP0.T1 / 3);
        var (t0, t0Deviation) = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(tslist);
        // Plateau window starts a quarter of the way from TPeak to T2 of the last phase and spans
        // a quarter of T3 − T2 frames; subtracting t0 turns it into the response height.
        var trlist = MathNet.Numerics.Statistics.Statistics.Mean(
            rawCurve.Skip(FP1.T0 + (3 * FP1.TPeak + FP1.T2) / 4).Take((FP1.T3 - FP1.T2) / 4));
        trlist = (trlist - t0);
        // Compares noise to response height, e.g. spread 2 and height 100 give 0.98, and a T4 − T3
        // of 400 frames then gives −ln(0.98)/400 ≈ 5.05e-5, log10 ≈ −4.30; the duration here is
        // counted in frames.
        var r1 = 1 - t0Deviation / trlist;

        // compute minimum koff
        if (r1 > 0 && r1 < 1)
        {
            // the duration to evaluate dissociation
            var duration = FP1.T4 - FP1.T3;
            // compute remains and signal ratio
            r1 = -Math.Log(r1) / duration;
        }
        else
        {
            // Outside (0, 1) no bound is formed, and PKOff1 is the fitted off rate alone.
            r1 = double.NaN;
        }
        var log_r1 = Math.Log10(r1);


        // 2. write into result
        r.PKOn1 = (float) (-e);
        r.PKOff1 = (float) (-(double.IsNaN(log_r1) ? l : Math.Max(log_r1, l)));
        r.RMax = (float) b;
        r.Signal = (float) trlist;
       
        // 3. plot results
        var oriPhaseStarts = phases.Select(s => s.T0).Min();
        // Each sorted phase gets the fitted segment from its T0 to the next phase's T0, shifted by
        // the earliest T0 into fittedCurve indices, e.g. T0s 100 and 600 with 1000 points give
        // indices 0–500 and 500–999, sharing the boundary point.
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
        catch(Exception){
            // Any failure, such as an empty baseline window or an index outside rawCurve, returns
            // the shared dummy result instead of throwing.
            return SampleSpotKinetics.dummy;
        }
        finally
        {
            MaxWorker.Release();
        }
    }
}
