/*
 * Simulates and fits a one-to-one binding model in which the fraction of occupied surface sites
 * relaxes toward the equilibrium C/(KD+C). ComputeSignalRatio integrates that fraction over a
 * concentration profile using clamped Runge-Kutta steps. The Plot property feeds it dilution
 * series built from the model's timing settings. The private FitCurve overloads feed it per-phase
 * profiles rebuilt from SampleFlowPhase timings and scale the result to the measured signal by
 * least squares. The public FitCurve runs a coarse fit, then a full-resolution fit whose form
 * depends on a dissociation threshold, and packs the outcome into SampleSpotKinetics; the static
 * LMFit methods fit closed-form exponentials to a matrix of responses, one row per concentration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using MathNet.Numerics.Optimization;
using WeltaDor;
using ScottPlot;

namespace WelreDor.BindingModels;

/// <summary>
/// basic one-to-one model
/// </summary>
public partial class BasicBindingDataModel : AbstractBindingDataModel
{
    #region Identifier
    public override string ModelName => "1:1";
    public override string ModelDescription => "Basic SPR binding model of langmuir isotherm absorbtion.";

    #endregion

    #region Basic Thermodynamics & Kinetics

    /// <summary>
    /// The setter writes Kon as 10^value, so Kon's notifications for Plot and KD fire; the default
    /// Kon of 1000 reads back as 3. The Range attribute and Log10KonMin/Max state the same 1 to 7
    /// span and must be kept in step.
    /// </summary>
    [Range(1, 7)]
    /// <summary>
    /// log10(Kon)
    /// </summary>
    public double Log10Kon
    {
        get => Math.Log10(Kon);
        set => Kon = Math.Pow(10, value);
    }

    public int Log10KonMin => 1;
    public int Log10KonMax => 7;

    /// <summary>
    /// Association rate in linear units. Every change notifies Plot, so a bound chart recomputes
    /// the simulated curves through the Plot getter.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot)), NotifyPropertyChangedFor(nameof(Log10Kon)),
     NotifyPropertyChangedFor(nameof(KD))]
    private double kon = 1000;

    /// <summary>
    /// Same pattern as Log10Kon: the default Koff of 0.01 reads back as -2, and the -6 to -1 span
    /// is repeated in Log10KoffMin/Max.
    /// </summary>
    [Range(-6, -1)]
    /// <summary>
    /// log10(Koff)
    /// </summary>
    public double Log10Koff
    {
        get => Math.Log10(Koff);
        set => Koff = Math.Pow(10, value);
    }

    public int Log10KoffMin => -6;
    public int Log10KoffMax => -1;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot)), NotifyPropertyChangedFor(nameof(Log10Koff)),
     NotifyPropertyChangedFor(nameof(KD))]
    private double koff = 0.01;

    /// <summary>
    /// With the defaults, 0.01 / 1000 gives 1e-5, the concentration at which ComputeSignalRatio's
    /// equilibrium fraction is exactly 0.5.
    /// </summary>
    public double KD => Koff / Kon;

    #endregion

    /// <summary>
    /// Rate of change of the bound response: binding to free sites (rmax - r) at solutionConc,
    /// minus release from occupied sites r. r is first clamped into [0, rmax], so a trial state
    /// outside that range is rated as the boundary. Example: rmax 1, r 0.2, conc 1e-6, kon 1000,
    /// koff 0.01 gives 0.0008 - 0.002 = -0.0012, a net release.
    /// </summary>
    private static double ComputeK(double rmax, double r, double solutionConc, double kon, double koff)
    {
        if (r > rmax)
        {
            r = rmax;
        }

        if (r < 0)
        {
            r = 0;
        }

        return (rmax - r) * solutionConc * kon - r * koff;
    }

    /// <summary>
    /// Returns expectedValue unless it lies on the opposite side of targetEquilibrium from
    /// currentValue, in which case the step is cut back to the target. Example: current 0.2, target
    /// 0.5, expected 0.7 gives a negative product, so 0.5 is returned. An expected value exactly on
    /// the target gives a zero product and passes through.
    /// </summary>
    private static double ConstrainValue(double currentValue, double targetEquilibrium, double expectedValue)
    {
        if ((currentValue - targetEquilibrium) * (expectedValue - targetEquilibrium) < 0)
        {
            return targetEquilibrium;
        }
        else
        {
            return expectedValue;
        }
    }

    /// <summary>
    /// fit curve
    /// </summary>
    private static (double, double, double) FitCurve(double logkonInit, double logkoffInit, double[] rawCurve,
        IReadOnlyList<SampleFlowPhase> phases, int downSample, out double[][] plottingData,
        out List<(int, int, float)> plottingKeys, double frameLength = 0.125d)
    {
        {
            List<SampleFlowPhase> phaseArr = phases.ToList();
            phaseArr.Sort(new Comparison<SampleFlowPhase>((x, y) => x.T0 - y.T0));
            // For each phase in the order given, rebuilds the injected-concentration profile on a
            // grid stepped by downSample frames and pairs it with the baseline-subtracted raw
            // signal at the same frames. It then minimizes, over log10 kon and log10 koff, the
            // squared error between that signal and the scaled model. rawCurve is indexed by
            // absolute frame T0 + j, so every phase must lie inside it.
            plottingKeys = new List<(int, int, float)>();
            List<(List<double> xsg, List<double> cs)> generationxs = new List<(List<double> xsg, List<double> cs)>();
            List<double> signals = new List<double>();
            // generate signal ratio kinetics
            for (int i = 0; i < phases.Count; i++)
            {
                SampleFlowPhase phase = phases[i];
                List<int> ids = [];
                List<double> concs = [];
                // Five segments, with offsets relative to T0: zero before TStart, a linear ramp
                // from 0 to Concentration up to T1, a plateau to TPeak, a linear fall to 0 at T3,
                // and zero to T4. Each loop restarts its grid at its own boundary, so the step
                // does not carry across segments.
                for (int j = 0; j < phase.TStart; j += downSample)
                {
                    ids.Add(phase.T0 + j);
                    concs.Add(0);
                }

                for (int j = phase.TStart; j < phase.T1; j += downSample)
                {
                    ids.Add(phase.T0 + j);
                    // Example: TStart 100, T1 120 and j 110 give Concentration * 10 / 20, half the
                    // plateau value.
                    concs.Add(phase.Concentration * (j - phase.TStart) / (phase.T1 - phase.TStart));
                }

                for (int j = phase.T1; j < phase.TPeak; j += downSample)
                {
                    ids.Add(phase.T0 + j);
                    concs.Add(phase.Concentration);
                }

                for (int j = phase.TPeak; j < phase.T3; j += downSample)
                {
                    ids.Add(phase.T0 + j);
                    concs.Add(phase.Concentration -
                              phase.Concentration * (j - phase.TPeak) / (phase.T3 - phase.TPeak));
                }

                for (int j = phase.T3; j < phase.T4; j += downSample)
                {
                    ids.Add(phase.T0 + j);
                    concs.Add(0);
                }

                // get baseline value
                double baseLine = Enumerable.Range(phase.T0, phase.TStart).Select((s) => rawCurve[s]).Average();
                // The baseline is the mean of the phase's first TStart frames. A TStart of 0 hands
                // Average an empty sequence, which throws.
                signals.AddRange(ids.Select((s) => rawCurve[s] - baseLine));
                // Each key records the phase's absolute frame range and its baseline, so the
                // fitted curve can be drawn back over the raw trace.
                plottingKeys.Add(
                    (phase.T0, phase.T0 + phase.T4, (float)baseLine));
                // Frame indices become times by multiplying by frameLength, so frame 800 at 0.125
                // gives 100; the fitted rates are per that time unit.
                generationxs.Add((ids.Select((s) => s * frameLength).ToList(), concs));
            }

            double[] signalArr = signals.ToArray();
            // The objective below writes argMinb as a side effect. It keeps the scale factor from
            // the lowest-error evaluation seen, because the minimizer returns only the two log
            // rates.
            double argMinb = Double.NaN, minsqSum = double.MaxValue;
            // least square of signal ratio model.
            Func<double, double, double> f = (logkon, logkoff) =>
            {
                List<double> yPredict = new List<double>(signalArr.Length);
                foreach (var generationx in generationxs)
                {
                    // signal ratio kinetic function
                    double[] a = ComputeSignalRatio(generationx.xsg, generationx.cs, Math.Pow(10, logkon),
                        Math.Pow(10, logkoff));
                    yPredict.AddRange(a);
                }

                // properity identification equation.
                double b = MathNet.Numerics.Fit.LineThroughOrigin(yPredict.ToArray(), signalArr);

                // The scale b from LineThroughOrigin turns the unit bound fraction into response
                // units and is reported later as RMax. The sum of squared residuals against the
                // baseline-corrected signal is the value minimized. yPredict and signals have
                // equal length because both come from the same ids.
                double signalSquare = 0;
                for (int i = 0; i < signalArr.Length; i++)
                {
                    double ss = yPredict[i] * b;
                    ss = signals[i] - ss;
                    signalSquare += ss * ss;
                }

                if (signalSquare < minsqSum)
                {
                    minsqSum = signalSquare;
                    argMinb = b;
                }

                return signalSquare;
            };
            // Starts from the given log10 guesses and returns the minimizing (log10 kon, log10
            // koff) pair.
            var tup = MathNet.Numerics.FindMinimum.OfFunction(f, logkonInit, logkoffInit);
            // make-up plottings
            plottingData = generationxs
                .Select((s) => ComputeSignalRatio(s.xsg, s.cs, Math.Pow(10, tup.Item1), Math.Pow(10, tup.Item2)))
                .Select((s) => s.Select((ss) => (ss * argMinb)).ToArray()).ToArray();

            // plottingData holds one scaled curve per phase, matched to plottingKeys by index. The
            // returned triple is (log10 kon, log10 koff, scale).
            return (tup.Item1, tup.Item2, argMinb);
        }
    }

    /// <summary>
    /// fit only on kon
    /// </summary>
    private static (double, double, double) FitCurveKonOnly(double logkonInit, double logkoff, double[] rawCurve,
        IReadOnlyList<SampleFlowPhase> phases, int downSample, out double[][] plottingData,
        out List<(int, int, float)> plottingKeys, double frameLength = 0.125d)
    {
        {
            List<SampleFlowPhase> phaseArr = phases.ToList();
            phaseArr.Sort(new Comparison<SampleFlowPhase>((x, y) => x.T0 - y.T0));
            // Builds the same profiles and baselines as the two-rate overload; only the objective
            // differs, with log10 koff held at the supplied value.
            plottingKeys = new List<(int, int, float)>();
            List<(List<double> xsg, List<double> cs)> generationxs = new List<(List<double> xsg, List<double> cs)>();
            List<double> signals = new List<double>();
            for (int i = 0; i < phases.Count; i++)
            {
                SampleFlowPhase phase = phases[i];
                List<int> ids = [];
                List<double> concs = [];
                for (int j = 0; j < phase.TStart; j += downSample)
                {
                    ids.Add(phase.T0 + j);
                    concs.Add(0);
                }

                for (int j = phase.TStart; j < phase.T1; j += downSample)
                {
                    ids.Add(phase.T0 + j);
                    concs.Add(phase.Concentration * (j - phase.TStart) / (phase.T1 - phase.TStart));
                }

                for (int j = phase.T1; j < phase.TPeak; j += downSample)
                {
                    ids.Add(phase.T0 + j);
                    concs.Add(phase.Concentration);
                }

                for (int j = phase.TPeak; j < phase.T3; j += downSample)
                {
                    ids.Add(phase.T0 + j);
                    concs.Add(phase.Concentration -
                              phase.Concentration * (j - phase.TPeak) / (phase.T3 - phase.TPeak));
                }

                for (int j = phase.T3; j < phase.T4; j += downSample)
                {
                    ids.Add(phase.T0 + j);
                    concs.Add(0);
                }

                double baseLine = Enumerable.Range(phase.T0, phase.TStart).Select((s) => rawCurve[s]).Average();
                signals.AddRange(ids.Select((s) => rawCurve[s] - baseLine));
                plottingKeys.Add(
                    (phase.T0, phase.T0 + phase.T4, (float)baseLine));
                generationxs.Add((ids.Select((s) => s * frameLength).ToList(), concs));
            }

            double[] signalArr = signals.ToArray();
            double argMinb = Double.NaN, minsqSum = double.MaxValue;
            // One-variable objective over log10 kon; it again records the best scale in argMinb.
            Func<double, double> f = (logkon) =>
            {
                List<double> yPredict = new List<double>(signalArr.Length);
                foreach (var generationx in generationxs)
                {
                    double[] a = ComputeSignalRatio(generationx.xsg, generationx.cs, Math.Pow(10, logkon),
                        Math.Pow(10, logkoff));
                    yPredict.AddRange(a);
                }

                double b = MathNet.Numerics.Fit.LineThroughOrigin(yPredict.ToArray(), signalArr);

                double signalSquare = 0;
                for (int i = 0; i < signalArr.Length; i++)
                {
                    double ss = yPredict[i] * b;
                    ss = signals[i] - ss;
                    signalSquare += ss * ss;
                }

                if (signalSquare < minsqSum)
                {
                    minsqSum = signalSquare;
                    argMinb = b;
                }

                return signalSquare;
            };
            var tup = MathNet.Numerics.FindMinimum.OfScalarFunction(f, logkonInit, 500d);
            plottingData = generationxs
                .Select((s) => ComputeSignalRatio(s.xsg, s.cs, Math.Pow(10, tup), Math.Pow(10, logkoff)))
                .Select((s) => s.Select((ss) => (ss * argMinb)).ToArray()).ToArray();

            // The minimizer yields a single log10 kon, so the fixed logkoff is passed through
            // unchanged in the triple.
            return (tup, logkoff, argMinb);
        }
    }

    /// <inheritdoc />
    public override SampleSpotKinetics FitCurve(double[] rawCurve, double[] backgroundCurve,
        IReadOnlyList<SampleFlowPhase> phases, double frameLength = 0.125d)
    {
        // Each call holds MaxWorker for its whole run, and the finally block releases it on every
        // exit, including exceptions.
        MaxWorker.Wait();
        try
        {
            // Both phase arguments are the last phase. baseLine and drift feed Signal below.
            // drift, amp and the last phase's final segment length (T4 - T3 frames times
            // frameLength) set theoreticalLogKoff, the threshold compared with the fitted koff.
            double lastChannel =
                ComputeRegenerationResidual(rawCurve, phases.Last(), phases.Last(), out double baseLine,
                    out double amp, out double drift);
            
            SampleFlowPhase lastPhase = phases.Last();
            double theoreticalLogKoff = ComputeTheoreticalMinLog10Koff(drift, amp, 
                (lastPhase.T4 -  lastPhase.T3) * frameLength);
            // Coarse pass on every 32nd frame, starting from log10 kon 3 and log10 koff -3 (kon
            // 1000, koff 0.001). Its plotting outputs are discarded; its rates only seed the
            // full-resolution pass.
            var (loc1Kon, loc1Koff, loc1Fact) =
                FitCurve(3d, -3d, rawCurve, phases, 32, out var _, out var _, frameLength);

            var (loc2Kon, loc2Koff, loc2Fact) = (double.NaN, double.NaN, double.NaN);
            double[][] plottingData = null;
            List<(int, int, float)> plottingKeys = null;
            var comment = "";
            try
            {
                // If the coarse koff is above the threshold (e.g. -3.2 against -4.5), both rates
                // are refined on every frame. Otherwise koff is held at the threshold and only kon
                // is fitted, tagged "No Dissociation ". If that throws, the two-rate fit supplies
                // kon and the scale, koff is still reported as the threshold, and the result is
                // tagged "Abnormal Data".
                if (loc1Koff > theoreticalLogKoff)
                {
                    (loc2Kon, loc2Koff, loc2Fact) = FitCurve(loc1Kon, loc1Koff, rawCurve, phases, 1,
                        out plottingData, out plottingKeys, frameLength);
                }
                else
                {
                    try
                    {
                        (loc2Kon, loc2Koff, loc2Fact) = FitCurveKonOnly(loc1Kon, theoreticalLogKoff, rawCurve, phases, 1,
                            out plottingData,
                            out plottingKeys, frameLength);
                        comment = "No Dissociation ";
                    }
                    catch
                    {
                        (loc2Kon, loc2Koff, loc2Fact) = FitCurve(loc1Kon, loc1Koff, rawCurve, phases, 1,
                            out plottingData, out plottingKeys, frameLength);
                        (loc2Kon, loc2Koff, loc2Fact) = (loc2Kon, theoreticalLogKoff, loc2Fact);
                        comment = "Abnormal Data";
                    }
                }
            }
            catch { throw; }

            // Signal is drift minus baseline, and RMax is the fitted scale. PlottingData zips each
            // phase's key with its fitted curve, converted to float.
            SampleSpotKinetics spotKinetics = new SampleSpotKinetics()
            {
                Signal = (float)(drift - baseLine),
                Regeneration = (float)(lastChannel),
                RMax = (float)(loc2Fact),
                PlottingData = Enumerable.Range(0, plottingKeys.Count).Select((s) =>
                    (plottingKeys[s].Item1, plottingKeys[s].Item2, plottingKeys[s].Item3,
                        plottingData[s].Select((ss) => (float)(ss)).ToArray())).ToList()
            };

            spotKinetics.ComputeFitQuality(rawCurve);
            // Stored values are negated log10 rates, so a fitted log10 kon of 4.2 becomes -4.2 and
            // a log10 koff of -3 becomes 3.
            spotKinetics.PKOn1 = -(float)(loc2Kon);
            spotKinetics.PKOff1 = -(float)(loc2Koff);
            // Appended rather than assigned, so any text already in Comment stays in front.
            spotKinetics.Comment += comment;
            return spotKinetics;
        }
        finally
        {
            MaxWorker.Release();
        }
    }

    /// <summary>
    /// Levenberg-Marquardt fit of all rows at once to a closed-form model with parameters [log10
    /// kon, log10 koff, Rmax]. The first onXs time points are association and the rest are
    /// dissociation. ys needs one row per entry of concs, each as long as xs, and onXs must be at
    /// least 1 because the decay is anchored at xs[onXs - 1].
    /// </summary>
    public static NonlinearMinimizationResult LMFitAll(IReadOnlyList<double> xs, IReadOnlyList<IReadOnlyList<double>> ys,
        IReadOnlyList<double> concs, int onXs,
        double[] initGuess = null, double[] lb = null, double[] ub = null,
        bool[] isFixed = null)
    {
        LevenbergMarquardtMinimizer optimization =
            new LevenbergMarquardtMinimizer(1e-3, 1e-15, 1e-20, 1e-20, -1);
        // Row q occupies indices q * xs.Count onward; with 100 time points, row 2 starts at 200.
        int dataCount = ys.Count * xs.Count;
        // Zero vector passed as the observed x values. The model ignores it and reads xs from the
        // closure, so it only supplies the data length.
        MathNet.Numerics.LinearAlgebra.Vector<double> adPass =
            MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Sparse(dataCount);
        MathNet.Numerics.LinearAlgebra.Vector<double> ys_toFit =
            MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(dataCount);

        //Serialize
        for (int q = 0; q < concs.Count; q++)
        {
            for (int ii = 0; ii < xs.Count; ii++)
            {
                ys_toFit[q * xs.Count + ii] = ys[q][ii];
            }
        }

        // Fitting all of first order interaction parameters
        if (initGuess == null) initGuess = new double[] { 3, -3, 3 };
        // Defaults start at kon 1000, koff 0.001 and Rmax 3, bounded to log10 kon 0..6, log10 koff
        // -6..0 and Rmax 0.2..100, with all three free. Callers that pass their own arrays must
        // give three entries each.
        if (lb == null) lb = new double[] { 0, -6, 0.2 };
        if (ub == null) ub = new double[] { 6, 0, 100 };
        if (isFixed == null) isFixed = new bool[] { false, false, false };

        // The trailing 2 is the accuracy order of the numerical Jacobian that MathNet builds from
        // this function.
        IObjectiveModel obj = ObjectiveFunction.NonlinearModel(
            (MathNet.Numerics.LinearAlgebra.Vector<double> parammeters, MathNet.Numerics.LinearAlgebra.Vector<double> xsVec) =>
            {
                var result = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(dataCount);
                double kon = Math.Pow(10, parammeters[0]);
                double koff = Math.Pow(10, parammeters[1]);
                for (int qq = 0; qq < concs.Count; qq++)
                {
                    double ks = kon * concs[qq] + koff;
                    int offset = qq * xs.Count;
                    for (int i = 0; i < onXs; i++)
                    {
                        // Association rises as Rmax*kon*C/(kon*C + koff)*(1 - exp(-(kon*C + koff) t))
                        // and tends to Rmax*C/(KD + C). Example: kon 1000, C 1e-6 and koff 0.001 give a
                        // rate of 0.002 and a plateau of half Rmax, so at t = 500 the value is
                        // 0.5(1 - e^-1) ≈ 0.316 of Rmax.
                        double r = -xs[i] * ks;
                        result[offset + i] = (1 - Math.Exp(r)) * parammeters[2] * kon * concs[qq] / ks;
                    }

                    // Dissociation decays at rate koff from the last association value, with time
                    // measured from xs[onXs - 1].
                    for (int i = onXs; i < xs.Count; i++)
                    {
                        double c = koff * (xs[onXs - 1] - xs[i]);
                        result[offset + i] = result[offset + onXs - 1] * Math.Exp(c);
                    }
                }

                return result;
            }, adPass, ys_toFit, null, 2);
        // MinimizingPoint holds the three parameters in the same order as initGuess.
        return optimization.FindMinimum(obj, initGuess, lb, ub, null, isFixed);
    }

    /// <summary>
    /// Fits only log10 koff, starting at -3. Association points are copied from the data, so their
    /// residual is zero, and only the decay after xs[onXs - 1] drives the fit; that decay is
    /// anchored at the measured value there.
    /// </summary>
    public static NonlinearMinimizationResult LMFitDissocitaion(IReadOnlyList<double> xs,
        IReadOnlyList<IReadOnlyList<double>> ys,
        IReadOnlyList<double> concs, int onXs)
    {
        LevenbergMarquardtMinimizer optimization =
            new LevenbergMarquardtMinimizer(1e-3, 1e-15, 1e-15, 1e-15, -1);
        int dataCount = ys.Count * xs.Count;
        MathNet.Numerics.LinearAlgebra.Vector<double> adPass =
            MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Sparse(dataCount);
        MathNet.Numerics.LinearAlgebra.Vector<double> ys_toFit =
            MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(dataCount);

        //Serialize
        for (int q = 0; q < concs.Count; q++)
        {
            for (int ii = 0; ii < xs.Count; ii++)
            {
                ys_toFit[q * xs.Count + ii] = ys[q][ii];
            }
        }

        IObjectiveModel obj = ObjectiveFunction.NonlinearModel(
            (MathNet.Numerics.LinearAlgebra.Vector<double> parammeters, MathNet.Numerics.LinearAlgebra.Vector<double> xsVec) =>
            {
                var result = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(dataCount);
                double koff = Math.Pow(10, parammeters[0]);

                for (int qq = 0; qq < concs.Count; qq++)
                {
                    int offset = qq * xs.Count;
                    for (int i = 0; i < onXs; i++)
                    {
                        result[offset + i] = ys[qq][i];
                    }

                    for (int i = onXs; i < xs.Count; i++)
                    {
                        double c = koff * (xs[onXs - 1] - xs[i]);
                        result[offset + i] = result[offset + onXs - 1] * Math.Exp(c);
                    }
                }

                return result;
            }, adPass, ys_toFit, null, 2);
        // new double[1] holds 0, so log10 koff is bounded to -6..0.
        return optimization.FindMinimum(obj, [-3], [-6], new double[1], null, null);
    }

    /// <summary>
    /// With koff fixed by LMFitDissocitaion, scans a fixed Rmax from 0.5 to just under 3 in steps
    /// of 0.01 and fits log10 kon (start 3, bounds 0..6) at each value. Dissociation points are
    /// copied from the data, so only association is scored.
    /// </summary>
    public static NonlinearMinimizationResult LMFitAssociation(IReadOnlyList<double> xs,
        IReadOnlyList<IReadOnlyList<double>> ys,
        IReadOnlyList<double> concs, int onXs)
    {
        var koffFit = LMFitDissocitaion(xs, ys, concs, onXs);
        LevenbergMarquardtMinimizer optimization =
            new LevenbergMarquardtMinimizer(1e-3, 1e-15, 1e-15, 1e-15, -1);
        int dataCount = ys.Count * xs.Count;
        MathNet.Numerics.LinearAlgebra.Vector<double> adPass =
            MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Sparse(dataCount);
        MathNet.Numerics.LinearAlgebra.Vector<double> ys_toFit =
            MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(dataCount);

        //Serialize
        for (int q = 0; q < concs.Count; q++)
        {
            for (int ii = 0; ii < xs.Count; ii++)
            {
                ys_toFit[q * xs.Count + ii] = ys[q][ii];
            }
        }

        NonlinearMinimizationResult minimal = null;
        double minimalStdErr = double.NaN;
        for (double rmax = 0.5; rmax < 3; rmax += 0.01)
        {
            // The lambda reads the loop variable rmax. It is evaluated only inside FindMinimum in
            // the same iteration, so each fit sees its own rmax.
            IObjectiveModel obj = ObjectiveFunction.NonlinearModel(
                (MathNet.Numerics.LinearAlgebra.Vector<double> parammeters, MathNet.Numerics.LinearAlgebra.Vector<double> xsVec) =>
                {
                    var result = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(dataCount);
                    double kon = Math.Pow(10, parammeters[0]);
                    double koff = Math.Pow(10, koffFit.MinimizingPoint[0]);
                    for (int qq = 0; qq < concs.Count; qq++)
                    {
                        double ks = kon * concs[qq] + koff;
                        int offset = qq * xs.Count;
                        for (int i = 0; i < onXs; i++)
                        {
                            double c = -xs[i] * ks;
                            result[offset + i] = (1 - Math.Exp(c)) * rmax * kon * concs[qq] / ks;
                        }

                        for (int i = onXs; i < xs.Count; i++)
                        {
                            result[offset + i] = ys[qq][i];
                        }
                    }

                    return result;
                }, adPass, ys_toFit, null, 2);
            var r = optimization.FindMinimum(obj, [3], [0],
                [6], null, null);

            // With one free parameter, this average is that parameter's standard error; the fit
            // with the smallest one is kept, not the one with the smallest residual. The result
            // holds only log10 kon, not the rmax it was paired with.
            double aver = r.StandardErrors.Average();
            if (minimal == null || aver < minimalStdErr)
            {
                minimal = r;
                minimalStdErr = aver;
            }
        }

        return minimal;
    }

    /// <summary>
    /// Grid search over log10 kon from 0 to 6 in steps of 0.002, with koff from LMFitDissocitaion.
    /// It returns a fitted curve flattened like ys rather than parameters.
    /// </summary>
    public static double[] LMFitAssociation2(IReadOnlyList<double> xs, IReadOnlyList<IReadOnlyList<double>> ys,
        IReadOnlyList<double> concs, int onXs)
    {
        var koffFit = LMFitDissocitaion(xs, ys, concs, onXs);
        int dataCount = ys.Count * xs.Count;

        // target and fitToy hold only association points, with row q at q * onXs; this stride
        // differs from the full-length ys_fit below.
        var target = new double[onXs * concs.Count];
        var fitToy = new double[onXs * concs.Count];
        for (int qq = 0; qq < concs.Count; qq++)
        {
            for (int i = 0; i < onXs; i++)
            {
                fitToy[qq * onXs + i] = ys[qq][i];
            }
        }

        double minimalPara = double.NaN;
        double minimalStdErr = double.MaxValue;
        for (double logkon = 0; logkon < 6; logkon += 0.002)
        {
            double kon = Math.Pow(10, logkon);
            double koff = Math.Pow(10, koffFit.MinimizingPoint[0]);
            for (int qq = 0; qq < concs.Count; qq++)
            {
                double ks = kon * concs[qq] + koff;
                for (int i = 0; i < onXs; i++)
                {
                    double c = -xs[i] * ks;
                    target[qq * onXs + i] = (1 - Math.Exp(c)) * kon * concs[qq] / ks;
                }
            }

            // For each trial kon, the unit curves are scaled by the slope of a least-squares line
            // through the origin, and the mean squared residual picks the best kon. If every score
            // is NaN, minimalPara stays NaN.
            double alpha = MathNet.Numerics.LinearRegression.SimpleRegression.FitThroughOrigin(target, fitToy);
            double aver = Enumerable.Average(target.Select((s, id) =>
            {
                double re = fitToy[id] - s * alpha;
                return re * re;
            }));
            if (aver < minimalStdErr)
            {
                minimalStdErr = aver;
                minimalPara = logkon;
            }
        }

        // target still holds the last grid value, so the curves are recomputed at the chosen kon
        // and the scale is refitted.
        var ys_fit = new double[dataCount];
        double kon2 = Math.Pow(10, minimalPara);
        double koff2 = Math.Pow(10, koffFit.MinimizingPoint[0]);

        for (int qq = 0; qq < concs.Count; qq++)
        {
            double ks = kon2 * concs[qq] + koff2;
            for (int i = 0; i < onXs; i++)
            {
                double c = -xs[i] * ks;
                target[qq * onXs + i] = (1 - Math.Exp(c)) * kon2 * concs[qq] / ks;
            }
        }

        double alpha2 = MathNet.Numerics.LinearRegression.SimpleRegression.FitThroughOrigin(target, fitToy);
        for (int q = 0; q < concs.Count; q++)
        {
            double ks = kon2 * concs[q] + koff2;
            int offset = q * xs.Count;
            for (int i = 0; i < onXs; i++)
            {
                double c = -xs[i] * ks;
                ys_fit[offset + i] = (1 - Math.Exp(c)) * kon2 * concs[q] / ks * alpha2;
            }

            // Dissociation points are copied from the input, so only association is modelled in
            // the returned curve.
            for (int i = onXs; i < xs.Count; i++)
            {
                ys_fit[offset + i] = ys[q][i];
            }
        }

        return ys_fit;
    }

    public static NonlinearMinimizationResult LMFitSeperate(IReadOnlyList<double> xs,
        IReadOnlyList<IReadOnlyList<double>> ys,
        IReadOnlyList<double> concs, int onXs)
    {
        var koffFit = LMFitDissocitaion(xs, ys, concs, onXs);
        // Two stages: koff comes from the dissociation-only fit, then LMFitAll runs with koff
        // fixed at that value and kon and Rmax free within the default bounds.
        return LMFitAll(xs, ys, concs, onXs, [3, koffFit.MinimizingPoint[0], 3], [0, -6, 0.2], [6, 0, 100],
            [false, true, false]);
    }

    /// <summary>
    /// Integrates the occupied fraction (Rmax 1) over the sample times, taking concentration as
    /// linear between samples. Each interval gets one classical Runge-Kutta step: k1 at the
    /// previous concentration, k2 and k3 at the mean, k4 at the current one. Every trial state and
    /// the combined step pass through ConstrainValue, so the curve cannot cross the equilibrium it
    /// approaches, even when a step is long relative to 1/(kon*C + koff).
    /// </summary>
    protected static double[] ComputeSignalRatio(IReadOnlyList<double> xs, IReadOnlyList<double> concs, double kon,
        double koff)
    {
        double[] result = new double[xs.Count];
        double kDiss = koff / kon;
        // The curve always starts unbound, whatever concs[0] is, and xs must be non-empty.
        result[0] = 0;
        for (int i = 1; i < xs.Count; i++)
        {
            double previousRatio = result[i - 1];
            double deltaTime = (xs[i] - xs[i - 1]);
            double previousConc = concs[i - 1];
            double concNow = concs[i];
            double averConc =
                (previousConc + concNow) / 2;

            // Example: C 1e-5 with KD 1e-5 gives 0.5. A zero concentration gives 0, so washout
            // approaches zero without crossing it.
            double targetEquilibrium = concNow / (kDiss + concNow);

            // Once a sample sits exactly on the equilibrium, it is held there while the
            // concentration stays the same.
            if (result[i - 1] == targetEquilibrium)
            {
                result[i] = targetEquilibrium;
                continue;
            }

            // Midpoint stages are clamped against the equilibrium at the mean concentration, or at
            // the current one when the concentration is unchanged.
            double targetEquilibriumPrevious =
                concNow == previousConc
                    ? targetEquilibrium
                    : averConc / (kDiss + averConc);
            // Example: previous value 0, C 1e-3, kon 1000, koff 0.01 and step 2 give an
            // equilibrium of ≈ 0.990 and k1 = 2. The k2 trial value 0 + 1 lies beyond 0.990 and is
            // clamped to it.
            double k1 = deltaTime * ComputeK(1, previousRatio, previousConc, kon, koff);
            var k2Value =
                ConstrainValue(result[i - 1], targetEquilibriumPrevious,
                    result[i - 1] + k1 / 2);
            double k2 = deltaTime * ComputeK(1, k2Value, averConc, kon, koff);
            var k3Value =
                ConstrainValue(result[i - 1], targetEquilibriumPrevious,
                    result[i - 1] + k2 / 2);
            double k3 = deltaTime * ComputeK(1, k3Value, averConc, kon, koff);
            var k4Value =
                ConstrainValue(result[i - 1], targetEquilibrium,
                    result[i - 1] + k3);
            double k4 = deltaTime * ComputeK(1, k4Value, concNow, kon, koff);
            var deltaConcK =
                ConstrainValue(result[i - 1], targetEquilibrium,
                    result[i - 1] + (k1 + 2 * k2 + 2 * k3 + k4) / 6);
            result[i] = deltaConcK;
        }

        return result;
    }

    /// <summary>
    /// Rebuilt on every read, and the Kon and Koff notifications make a bound view read it again.
    /// For each dilution it draws a dotted injection profile and the simulated bound fraction in
    /// the same colour.
    /// </summary>
    public override ScottPlot.Plot Plot
    {
        get
        {
            ScottPlot.Plot plot = new ScottPlot.Plot();
            // Paired with scatter below, the profile is 0 until BaslineDuration, rises to the
            // dilution factor by the next point, holds, falls back to 0 and stays there.
            double[] originXs =
            [
                0, BaslineDuration, BaslineDuration + RiseTime, BaslineDuration + RiseTime + AssociationDuration,
                BaslineDuration + RiseTime + AssociationDuration + DropTime,
                BaslineDuration + RiseTime + AssociationDuration + DropTime + DissociationDuration
            ];
            // Reset on each read; it accumulates the milliseconds spent in ComputeSignalRatio
            // across all dilutions.
            RenderTime = 0;
            for (int loopCount = 0; loopCount < DilutionNumber; loopCount++)
            {
                // Example: a DilutionFactor of 0.5 gives factors 1, 0.5 and 0.25 for the first
                // three curves.
                double factor = Math.Pow(DilutionFactor, loopCount);
                var scatter = new[] { 0.0, 0, factor, factor, 0, 0 };
                ScottPlot.Plottables.SignalXY plottable = plot.Add.SignalXY(originXs, scatter);
                plottable.MarkerShape = MarkerShape.None;
                plottable.LineWidth = 3;
                plottable.LinePattern = ScottPlot.LinePattern.Dotted;
                // Four segments of SimulationSteps samples each (rise, plateau, fall, wash). Each
                // segment's samples stop one step before its end, where the next segment begins.
                double[] simXs = new double[SimulationSteps * 4];
                for (int i = 0; i < SimulationSteps; i++)
                {
                    simXs[i] = i * RiseTime / SimulationSteps;
                    simXs[i + SimulationSteps] = RiseTime + i * AssociationDuration / SimulationSteps;
                    simXs[i + SimulationSteps * 2] =
                        RiseTime + AssociationDuration + i * DropTime / SimulationSteps;
                    simXs[i + SimulationSteps * 3] =
                        RiseTime + AssociationDuration + DropTime + i * DissociationDuration / SimulationSteps;
                }

                // Concentrations line up one-to-one with simXs: a ramp up to factor *
                // MaxConcentrationMolar, a hold, a ramp down, then zero.
                List<double> concs = new List<double>();
                var range = Enumerable.Range(0, SimulationSteps);
                concs.AddRange(range.Select((s) => s * factor * MaxConcentrationMolar / SimulationSteps));
                concs.AddRange(range.Select((s) => factor * MaxConcentrationMolar));
                concs.AddRange(
                    range.Select((s) => factor * MaxConcentrationMolar * (1 - 1.0 * s / SimulationSteps)));
                concs.AddRange(range.Select((s) => 0.0));
                DateTime now = DateTime.Now;
                var curve = ComputeSignalRatio(simXs, concs, Kon, Koff);
                var now2 = DateTime.Now;
                var timeSpan = now2 - now;
                RenderTime += timeSpan.TotalMilliseconds;
                // Simulation time starts at the rise, so the curve is shifted right by
                // BaslineDuration to sit on the profile's axis.
                var newXs = simXs.Select((s) => s + BaslineDuration).ToArray();
                var plottable2Expect = plot.Add.SignalXY(newXs, curve);
                plottable2Expect.Color = plottable.Color;
            }

            return plot;
        }
    }

}
