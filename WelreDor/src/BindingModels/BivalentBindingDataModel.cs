/*
 * Simulates and fits a binding model with two rate pairs, tracking two occupancy components (X and
 * Y) as fractions of a capacity of one. ComputeSignalRatio steps a concentration-versus-time
 * profile with four-stage Runge–Kutta updates from ComputeK. Every stage is passed through
 * ConstrainValue, which limits the step against the equilibrium from ComputeEquilibrium and keeps
 * the state inside X ≥ 0, Y ≥ 0, X + Y ≤ capacity. FitCurve turns measured phases into profiles,
 * then minimises the squared residual over the four log rates, with the best scale factor solved
 * at each evaluation. Plot runs the same simulation for each dilution step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using MathNet.Numerics;
using WeltaDor;

namespace WelreDor.BindingModels;

public partial class BivalentBindingDataModel : BasicBindingDataModel
{
    
    /// <summary>
    /// The generated KOn2 and KOff2 properties also raise change notifications for Plot and for the
    /// matching log property, so a redraw follows any rate edit.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor("Plot"), NotifyPropertyChangedFor(nameof(LogKOn2))]
    double kOn2 = 1e-3;
    [ObservableProperty, NotifyPropertyChangedFor("Plot"), NotifyPropertyChangedFor(nameof(LogKOff2))]
    double kOff2 = 1e-3;

    /// <summary>
    /// Both rates are set through the log setters, so a new instance starts at 1e-2 and 1e-5 rather
    /// than the 1e-3 field initialisers.
    /// </summary>
    public BivalentBindingDataModel()
    {
        LogKOn2 = -2;
        LogKOff2 = -5;
    }

    public override string ModelName => "1:2";
    public override string ModelDescription => "One Ligand in solution can bind to two immobilized molecule";

    /// <summary>
    /// Reads are recomputed from the rate each time. Writes go through the generated property so
    /// notifications fire. A rate of zero reads as negative infinity.
    /// </summary>
    [Range(-6, 0)]
    public double LogKOn2
    {
        get => Math.Log10(KOn2);
        set => KOn2 = Math.Pow(10, value);
    }
    [Range(-6, 0)]
    public double LogKOff2
    {
        get => Math.Log10(KOff2);
        set => KOff2 = Math.Pow(10, value);
    }

    /// <summary>
    /// Takes the '+' root of conc·L² + c·L + d = 0 and derives the other two quantities from it.
    /// With conc of zero the root is 0/0, so both components are NaN.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static Vector2 ComputeEquilibrium(double rmax, double conc, double kd1, double kd2)
    {
        var a = conc; // conc
        var c = (2 * conc + kd1) * kd2;
        var d = -kd1 * kd2 * rmax;
        var RU_LIGAND = (-c + Math.Sqrt(c * c - 4 * a * d)) / (2 * a);
        // Returned X is this value and returned Y is whatever capacity remains after it and the
        // root. The root itself is not returned.
        var RU_RECEPTOR = 2 * conc * RU_LIGAND / kd1;
        var RU_CAP = rmax - RU_LIGAND - RU_RECEPTOR;
        return new(
            (float)RU_RECEPTOR,
            (float)RU_CAP);
    }

    /// <summary>
    /// Returns the time derivative (dX, dY) at state r. Y grows with free capacity × X × kon2 and
    /// falls by 2·Y·koff2. X gains free × conc × 2 × kon1, loses koff1·X, and loses what Y gains.
    /// </summary>
    static Vector2 ComputeK(double rmax, Vector2 r, double solutionConc, double kon1, double koff1, double kon2, double koff2)
    {
        // Only when the state is not over capacity, and only one negative component (X first) is
        // clamped to zero before rates are taken.
        if (!(r.X + r.Y > rmax))
        {
            if (r.X < 0)
                r.X = 0;
            else if (r.Y < 0)
                r.Y = 0;
        }
        var capturableAbsense = (rmax - r.X - r.Y);
        var ligandOnCap = capturableAbsense * r.X;
        var partialKon2 = ligandOnCap * kon2;
        var partialCapDimerDissociation = 2 * r.Y * koff2;
        var capDimerRate = partialKon2 - partialCapDimerDissociation;
        return new(
                (float)(capturableAbsense
                    * solutionConc * 2 * kon1
                    - koff1 * r.X
                    - capDimerRate),
                (float)capDimerRate);
    }

    /// <summary>
    /// Shortens a proposed step from currentValue so that it neither runs past the point nearest
    /// targetEquilibrium along its own direction nor leaves the feasible triangle bounded by rmax.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static Vector2 ConstrainValue(Vector2 currentValue, Vector2 targetEquilibrium, Vector2 expectedValue, float rmax = 1)
    {
        var uncalibratedNextResult = expectedValue;
        var differential = uncalibratedNextResult - currentValue;
        // The intersection below uses the line through the equilibrium perpendicular to the step,
        // slope −1/lineSlope, so its X is the foot of that perpendicular. A zero or vertical step
        // makes the slope NaN or infinite, and the test below is then false.
        var lineSlope = differential.Y / differential.X;
        // itersect current line with ligand on cap balanced line
        var equilibriumLigandOnCap = (currentValue.X * lineSlope + targetEquilibrium.X / lineSlope + targetEquilibrium.Y - currentValue.Y) / (lineSlope + 1d / lineSlope);
        // Example: current (0,0), proposed (0.4,0.4), target (0.3,0.1) gives slope 1 and X =
        // (0.3+0.1)/2 = 0.2. That lies between 0 and 0.4, so the step is cut to (0.2,0.2).
        var ligandOnCapConstrained = (equilibriumLigandOnCap - uncalibratedNextResult.X) * (equilibriumLigandOnCap - currentValue.X) < 0;
        if (ligandOnCapConstrained)
            uncalibratedNextResult = currentValue + differential * ((float)(equilibriumLigandOnCap - currentValue.X) / differential.X);
        var isCapNegativeOriginal = uncalibratedNextResult.Y < 0;
        var isLigandNegativeOriginal = uncalibratedNextResult.X < 0;
        // Example: current (0.5,0.3), proposed (0.7,0.5), rmax 1: sum 1.2 exceeds 1. The step
        // (0.2,0.2) is scaled by 0.2/0.4, giving (0.6,0.4).
        var isExceedSaturating = uncalibratedNextResult.X + uncalibratedNextResult.Y > rmax;
        // Recomputed so the boundary scaling below starts from the shortened step, not the
        // original proposal.
        differential = uncalibratedNextResult - currentValue;
        // A double violation snaps to a corner. A single one scales the step back along its own
        // direction until it touches that boundary.
        if (isCapNegativeOriginal && isLigandNegativeOriginal)
            uncalibratedNextResult = new Vector2(0.0f, 0.0f);
        else if (isCapNegativeOriginal && isExceedSaturating)
            uncalibratedNextResult = new Vector2(rmax, 0.0f);
        else if (isLigandNegativeOriginal && isExceedSaturating)
            uncalibratedNextResult = new Vector2(0.0f, rmax);
        else if (isCapNegativeOriginal)
            uncalibratedNextResult = currentValue + differential * ((0 - currentValue.Y) / differential.Y);
        else if (isLigandNegativeOriginal)
            uncalibratedNextResult = currentValue + differential * ((0 - currentValue.X) / differential.X);
        else if (isExceedSaturating)
            uncalibratedNextResult = currentValue + differential * ((rmax - currentValue.X - currentValue.Y) / (differential.X + differential.Y));
        return uncalibratedNextResult;
    }


    /// <summary>
    /// Integrates from a zero state at xs[0], using concs[i] as the concentration at xs[i]. Results
    /// are fractions of a capacity of 1. Callers sum X + Y for the signal. concs must be at least
    /// as long as xs.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] ComputeSignalRatio(IReadOnlyList<double> xs, IReadOnlyList<double> concs, double kon, double koff, double kon2, double koff2)
    {
        var ys = new Vector2[xs.Count];
        var RU_MAX = 1;

        for (var i = 1; i < xs.Count; i++)
        {
            var t0 = xs[i - 1];
            var deltaT = (float)(xs[i] - t0);
            var conc0 = concs[i - 1];
            var conc1 = concs[i];
            var meanConc = (conc0 + conc1) / 2;
            // Each dissociation constant is koff / kon for its pair.
            var equilibriumAfter = ComputeEquilibrium(RU_MAX, conc1, koff / kon, koff2 / kon2);
            // if last point is equilibrium, equilibrium not changed
            if (ys[i - 1] == equilibriumAfter)
            {
                ys[i] = equilibriumAfter;
                continue;
            }
            // A constant concentration over the interval reuses the end equilibrium and saves a
            // solve.
            var equilibriumMiddle = conc1 == conc0 ? equilibriumAfter :
                ComputeEquilibrium(RU_MAX, meanConc, koff / kon, koff2 / kon2);
            // Classical RK4 stages: the start slope, two midpoint slopes at the mean
            // concentration, then an end slope. Each trial state is constrained against the
            // equilibrium of its own time point.
            var deltaX = deltaT * ComputeK(RU_MAX, ys[i - 1], conc0, kon, koff, kon2, koff2);
            var forwardResult = ConstrainValue(ys[i - 1], equilibriumMiddle, ys[i - 1] + deltaX / 2, RU_MAX);
            var deltaX2 = deltaT * ComputeK(RU_MAX, forwardResult, meanConc, kon, koff, kon2, koff2);
            var backwardResult = ConstrainValue(ys[i - 1], equilibriumMiddle, ys[i - 1] + deltaX2 / 2, RU_MAX);
            var deltaX3 = deltaT * ComputeK(RU_MAX, backwardResult, meanConc, kon, koff, kon2, koff2);
            var forwardResult2 = ConstrainValue(ys[i - 1], equilibriumAfter, ys[i - 1] + deltaX3, RU_MAX);
            var deltaX4 = deltaT * ComputeK(RU_MAX, forwardResult2, conc1, kon, koff, kon2, koff2);
            // Weights 1, 2, 2, 1 over 6, with the final state constrained again against the end
            // equilibrium.
            var deltaXFinal = (deltaX + deltaX2 + deltaX2 + deltaX3 + deltaX3 + deltaX4) / 6;
            ys[i] = ConstrainValue(ys[i - 1], equilibriumAfter, ys[i - 1] + deltaXFinal, RU_MAX);
        }
        return ys;
    }

    /// <summary>
    /// Runs under the shared MaxWorker limit. The release sits in finally, so a throwing fit still
    /// frees its slot.
    /// </summary>
    public override SampleSpotKinetics FitCurve(double[] rawCurve, double[] backgroundCurve, IReadOnlyList<SampleFlowPhase> phases,
        double frameLength = 0.125)
    {
        AbstractBindingDataModel.MaxWorker.Wait();
        try
        {
            // A coarse pass on every 32nd frame starts from log rates 3, −3, −3, −3. Its optimum
            // then seeds a full-resolution pass, which also yields the plotted curves.
            var coarseResult = FitCurve(3, -3, -3, -3, rawCurve, phases, 32, out _, out _, frameLength);
            var fineResult = FitCurve(coarseResult.Item1, coarseResult.Item2, coarseResult.Item3, coarseResult.Item4,
                rawCurve, phases, 1, out var plottingData, out var plottingKeys, frameLength);
            // Log rates are stored negated as the PK values. RMax is the fitted scale factor, not
            // a simulated quantity.
            return new SampleSpotKinetics
            {
                PKOn1 = -(float)fineResult.Item1,
                PKOff1 = -(float)fineResult.Item2,
                PKOn2 = -(float)fineResult.Item3,
                PKOff2 = -(float)fineResult.Item4,
                RMax = (float)fineResult.Item5,
                PlottingData = Enumerable.Range(0, plottingKeys.Count)
                    .Select(s => (plottingKeys[s].Item1, plottingKeys[s].Item2, plottingKeys[s].Item3,
                        plottingData[s].Select(ss => (float)ss).ToArray()))
                    .ToList()
            };
        }
        finally
        {
            AbstractBindingDataModel.MaxWorker.Release();
        }
    }

    /// <summary>
    /// Returns the four fitted log rates plus the scale factor. plottingKeys holds, per phase, its
    /// start frame, end frame and baseline.
    /// </summary>
    static (double, double, double, double, double) FitCurve(double logkonInit, double logkoffInit, double logkon2Init, double logkoff2Init, double[] rawCurve, IReadOnlyList<SampleFlowPhase> phases,
        int downSample, out double[][] plottingData,
        out List<(int, int, float)> plottingKeys,
        double frameLength = 0.125)
    {
        plottingKeys = new();
        var generationxs = new List<(List<double>, List<double>)>();
        var signals = new List<double>();
        for (int i = 0; i < phases.Count; i++)
        {
            var phase = phases[i];
            var data = new List<int>();
            var concentrations = new List<double>();
            // Frame offsets cover five segments: zero before TStart, a linear rise to T1, a
            // plateau to TPeak, a linear fall to T3, and zero to T4.
            for (var s = 0; s < phase.TStart; s += downSample)
            {
                data.Add(phase.T0 + s);
                concentrations.Add(0.0);
            }
            for (var s = phase.TStart; s < phase.T1; s += downSample)
            {
                data.Add(phase.T0 + s);
                // Example: TStart 10, T1 20, Concentration 100, s 15 gives 100·5/10 = 50.
                concentrations.Add((double)(phase.Concentration * (s - phase.TStart) / (phase.T1 - phase.TStart)));
            }
            for (var s = phase.T1; s < phase.TPeak; s += downSample)
            {
                data.Add(phase.T0 + s);
                concentrations.Add((double)phase.Concentration);
            }
            for (var s = phase.TPeak; s < phase.T3; s += downSample)
            {
                data.Add(phase.T0 + s);
                concentrations.Add((double)(phase.Concentration - phase.Concentration * (s - phase.TPeak) / (phase.T3 - phase.TPeak)));
            }
            for (var s = phase.T3; s < phase.T4; s += downSample)
            {
                data.Add(phase.T0 + s);
                concentrations.Add(0.0);
            }
            // The baseline is the mean of the TStart frames starting at T0. A TStart of 0 makes
            // Average throw on the empty sequence.
            double t = Enumerable.Range(phase.T0, phase.TStart).Select(s => rawCurve[s]).Average();
            signals.AddRange(data.Select(s => rawCurve[s] - t));
            plottingKeys.Add((phase.T0, phase.T0 + phase.T4, (float)t));
            // Times use absolute frame numbers times frameLength. Only differences between them
            // enter the simulation, so the offset does not matter.
            generationxs.Add((data.Select(s => s * frameLength).ToList(), concentrations));
        }
        var signalArr = signals.ToArray();
        // Closure state shared with the objective: the lowest residual seen and the scale found
        // with it. argMinb stays NaN if every residual is NaN.
        double argMinb = double.NaN;
        double minsqSum = double.MaxValue;
        // Minimizing
        Func<double, double, double, double, double> deviationValue =
            (logkon, logkoff, logkon2, logkoff2) =>
            {
                // Each phase is re-simulated from zero and concatenated in the same order as
                // signals, so index i lines up across both arrays.
                var signalWillFit = new List<double>(signalArr.Length);
                foreach (var rg in generationxs)
                {
                    var singleGenerate = ComputeSignalRatio(rg.Item1, rg.Item2, Math.Pow(10, logkon), Math.Pow(10, logkoff), Math.Pow(10, logkon2), Math.Pow(10, logkoff2)).Select(it => (double)(it.X + it.Y));
                    signalWillFit.AddRange(singleGenerate);
                }
                // Least-squares slope b for signal ≈ b · simulated, solved exactly on each
                // evaluation instead of by the minimiser.
                var b = Fit.LineThroughOrigin(signalWillFit.ToArray(), signalArr);
                var deviationx = 0.0;
                for (int i = 0; i < signalArr.Length; i++)
                {
                    var projected = signalWillFit[i] * b;
                    projected = signals[i] - projected;
                    deviationx += projected * projected;
                }
                if (deviationx < minsqSum)
                {
                    minsqSum = deviationx;
                    argMinb = b;
                }
                return deviationx;
            };
        // Tolerance 1e-8 and 5000 iterations, searching only over the four log rates.
        var result = FindMinimum.OfFunction(deviationValue, logkonInit, logkoffInit, logkon2Init, logkoff2Init, 1e-8, 5000);
        // The curves are rebuilt at the optimum and scaled by the best recorded factor, one array
        // per phase.
        plottingData = generationxs
            .Select(s => ComputeSignalRatio(s.Item1, s.Item2, Math.Pow(10, result.Item1), Math.Pow(10, result.Item2), Math.Pow(10, result.Item3), Math.Pow(10, result.Item4))
                .Select(it => (double)(it.X + it.Y)).ToArray())
            .Select(it => it.Select(it => it * argMinb).ToArray()).ToArray();
        return new(result.Item1, result.Item2, result.Item3, result.Item4, argMinb);
    }

    /// <summary>
    /// Each get rebuilds the whole figure and reruns one simulation per dilution step.
    /// </summary>
    public override ScottPlot.Plot Plot
    {
        get
        {
            var plot = new ScottPlot.Plot();
            var xs = new[] {
                0.0,
                BaslineDuration,
                BaslineDuration + RiseTime,
                BaslineDuration + RiseTime + AssociationDuration,
                BaslineDuration + RiseTime + AssociationDuration + DropTime,
                BaslineDuration + RiseTime + AssociationDuration + DropTime + DissociationDuration
            };

            // Reset here, then summed over dilutions as wall-clock milliseconds spent in
            // ComputeSignalRatio only.
            RenderTime = 0;
            for (int j = 0; j < DilutionNumber; j++)
            {
                // Example: a DilutionFactor of 0.5 gives scales 1, 0.5, 0.25 for j = 0, 1, 2.
                var cof = Math.Pow(DilutionFactor, j);
                // The dotted line is the relative concentration profile at the phase boundaries,
                // not in molar units.
                var ys = new[] { 0.0, 0.0, cof, cof, 0.0, 0.0 };
                var singnalPlottable = plot.Add.SignalXY(xs, ys);
                singnalPlottable.MarkerShape = ScottPlot.MarkerShape.None;
                singnalPlottable.LineWidth = 3;
                singnalPlottable.LinePattern = ScottPlot.LinePattern.Dotted;

                var n = SimulationSteps;
                // Four blocks of n points each: rise, association, drop and dissociation. The grid
                // starts at zero without the baseline.
                var xssPolar = new double[SimulationSteps * 4];
                for (int i = 0; i < SimulationSteps; i++)
                {
                    xssPolar[i] = i * RiseTime / n;
                    xssPolar[i + n] = RiseTime + i * AssociationDuration / n;
                    xssPolar[i + n * 2] = RiseTime + AssociationDuration + i * (DropTime) / n;
                    xssPolar[i + n * 3] = RiseTime + AssociationDuration + DropTime + i * (DissociationDuration) / n;
                }

                var yssPolar = new List<double>();
                var counter = Enumerable.Range(0, n);
                // Each ramp starts at its segment's first point, so the rise reaches (n−1)/n of
                // the peak and the drop begins at the full peak.
                yssPolar.AddRange(counter.Select(s => s * cof * MaxConcentrationMolar / n));
                yssPolar.AddRange(counter.Select(s => cof * MaxConcentrationMolar));
                yssPolar.AddRange(counter.Select(s => cof * MaxConcentrationMolar * (1 - 1.0 * s / n)));
                yssPolar.AddRange(counter.Select(s => 0.0));
                var sw = DateTime.Now;
                var responseY = ComputeSignalRatio(xssPolar, yssPolar, Kon, Koff, KOn2, KOff2).Select(s => s.X + s.Y).ToArray();
                var takings = DateTime.Now - sw;
                RenderTime += takings.TotalMilliseconds;
                // Shifted by the baseline duration so the response lines up with the dotted
                // profile.
                var xsPolar = xssPolar.Select(s => s + BaslineDuration).ToArray();
                var responsePlottable = plot.Add.SignalXY((xsPolar), responseY);
                responsePlottable.Color = singnalPlottable.Color;
            }
            return plot;
        }
    }

    /// <summary>
    /// These repeat the bounds of the Range attributes on the log properties as integers.
    /// </summary>
    public int LogKOn2Min => -6;

    public int LogKOn2Max => 0;

    public int LogKOff2Min => -6;

    public int LogKOff2Max => 0;
}
