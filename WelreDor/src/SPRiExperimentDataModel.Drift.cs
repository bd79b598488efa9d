/*
 * Builds and checks drift-correction data for an SPRi experiment from the spots and flow phases
 * the user has flagged. FitDriftReferences sums each flagged spot's normalized, direction-aligned
 * curve into a reference profile and stores it on experimentData. The two PerSpotDriftReference
 * commands read that stored profile, so they depend on it having been set first. They cut the
 * reference and each spot's first and third signal series to the flagged phase windows, center
 * them, and fit one slope per spot and series. ShowDriftReferences and CheckBaselineDrift only
 * plot: binned normalized curves, and measured baselines next to reference-scaled drift.
 */
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearRegression;
using MathNet.Numerics.Statistics;
using WeltaDor;
using WeltaDor.Plotter;
using ScottPlot;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ScottPlot.WPF;

namespace WelreDor;

public partial class SPRiExperimentDataModel : ObservableObject
{
    [RelayCommand]
    private void ShowDriftReferences()
    {
        Plot plot = new Plot();
        
        CPUBasedProcessor dataAccessor = GetDataAccessor();

        List<double[]> curves = new();
        foreach (SampleSpotDisplayModel spot in SampleSpotGroups.SelectMany(s => s))
        {
            if (spot.UseForDriftCorrection)
            {
                var (t, s1, s2) = dataAccessor[spot, false, correctDrift: false, UnitMode.RIU];
                // Frames are summed in bins of 80, and any tail past the last full bin is dropped.
                // For example, 1000 frames give 12 bins covering 960 frames, and the last 40
                // frames are ignored.
                double[] c = new double[s1.Length / 80];
                for (int i = 0; i < c.Length*80; i++)
                {
                    c[i/80] += s1[i];
                }

                var (mean, deviation) = c.MeanStandardDeviation();
                // Negating the deviation when a curve falls makes every normalized curve rise from
                // first to last bin. For example, with c[0]=5, c[^1]=1, mean 3 and std 2, the
                // divisor becomes -2, so c[0] becomes -1 and c[^1] becomes 1.
                if (c[0] > c[^1]) deviation *= -1;
                for (int i = 0; i < c.Length; i++)
                {
                    c[i] -= mean;
                    c[i] /= deviation;
                }

                List<(double std, double pearson)> range = new();
                if (SampleFlowPhases != null)
                {
                    foreach (var sampleFlowPhase in SampleFlowPhases)
                    {
                        var r = c.Skip(sampleFlowPhase.T0 / 80).Take(sampleFlowPhase.TEnd / 80).ToArray();
                        double std = r.StandardDeviation();
                        double pearson = Correlation.Pearson(r.Select((_, i) => (double)(i + 1)), r);
                        range.Add((std, pearson));
                    }
                }
                
                // Only the normalized bins are plotted; the per-phase std and Pearson pairs
                // gathered above do not reach the plot.
                plot.Add.Signal(c, color:Colors.AliceBlue);
            }
        }
        WpfPlotViewer.Launch(plot);
    }
    
    
    [RelayCommand]
    private void FitDriftReferences()
    {
        Plot plot = new Plot();
        
        var dataAccessor = GetDataAccessor();

        // Sized to FrameCount and filled by adding each flagged spot's normalized curve frame by
        // frame, so every spot curve must have at least FrameCount samples.
        double[] reference = new double[dataAccessor.FrameCount];

        foreach (SampleSpotDisplayModel spot in SampleSpotGroups.SelectMany(s=>s).Where(s=>s.UseForDriftCorrection))
        {
            var (t, s1, s2) = dataAccessor[spot, true, correctDrift: false, UnitMode.RIU];
            double[] c = new double[dataAccessor.FrameCount];
            for (int i = 0; i < c.Length; i++)
            {
                c[i] += s1[i];
            }

            var (mean, deviation) = c.MeanStandardDeviation();
            // Applies the same sign alignment as ShowDriftReferences, so spots whose drift runs in
            // opposite directions add up instead of cancelling.
            if (c[0] > c[^1]) deviation *= -1;
            for (int i = 0; i < c.Length; i++)
            {
                reference[i] += (c[i]-mean) / deviation;
            }
        }

        var (referenceMean, referenceDeviation) = reference.MeanStandardDeviation();
        for (int i = 0; i < reference.Length; i++)
        {
            reference[i] = (reference[i]-referenceMean) / referenceDeviation;
        }

        // The PerSpotDriftReference commands read this stored profile through experimentData.
        if (experimentData != null) experimentData.DriftProfileReference = reference;
        
        plot.Add.Signal(reference);
        plot.Axes.Bottom.TickGenerator = new SPRiTickGenerator();
        WpfPlotViewer.Launch(plot);

    }
    
    [RelayCommand]
    private void PerSpotDriftReferenceLocal()
    {
        var dataAccessor = GetDataAccessor();

        var regions = SampleSpotGroups.SelectMany(s => s);

        var ranges =
            SampleFlowPhases?.Where(s => s.UseForDriftCorrection) ??
            Enumerable.Empty<SampleFlowPhase>();

            
        
        // Each phase window is centered on its own mean before the windows are concatenated, so
        // offsets between phases drop out of the fit. A window starts at T0+T3 and spans TEnd−T3
        // frames; for example, T0=100, T3=20 and TEnd=200 cover frames 120 to 299.
        double[] reference =  ranges.SelectMany(s =>
        {
            double[] segment = 
                experimentData.DriftProfileReference.Skip(s.T0 + s.T3).Take(s.TEnd - s.T3).ToArray();
            double refRange = segment.Average();
            for (int i = 0; i < segment.Length; i++)
            {
                segment[i] -= refRange;
            }

            return segment;
        }).ToArray();
        

        // Holds one (series 1, series 2) slope pair per grid position, indexed by the spot's Row
        // and Col; positions with no spot stay (0, 0).
        var ret = new (double,double)[dataAccessor.NRow][];
        for (int i = 0; i < ret.Length; i++)
        {
            ret[i] = new (double, double)[dataAccessor.NCol];
        }

        foreach (var region in regions)
        {
            var curves = dataAccessor[region, true, correctDrift: false, UnitMode.DRU];

            double[] curve1 = ranges.SelectMany(s =>
            {
                double[] ret1 = curves.Item1.Skip(s.T0 + s.T3).Take(s.TEnd - s.T3).ToArray();
                double range = ret1.Average();
                for (int i = 0; i < ret1.Length; i++)
                {
                    ret1[i] -= range;
                }

                return ret1;
            }).ToArray();
            
            double[] curve2 = ranges.SelectMany(s =>
            {
                double[] ret1 = curves.Item3.Skip(s.T0 + s.T3).Take(s.TEnd - s.T3).ToArray();
                double range = ret1.Average();
                for (int i = 0; i < ret1.Length; i++)
                {
                    ret1[i] -= range;
                }

                return ret1;
            }).ToArray();
            
            
            // FitThroughOrigin returns sum(x·y)/sum(x·x) with no intercept, which fits here
            // because both inputs were mean-centered per window. The reference and the spot curve
            // need equal lengths, which holds when both are cut from the same windows.
            double beta1 = SimpleRegression.FitThroughOrigin(reference, curve1);
            double beta2 = SimpleRegression.FitThroughOrigin(reference, curve2);
            ret[region.Row][region.Col] = (beta1, beta2);
        }
        dataAccessor.DriftFactors = ret;
    }
    [RelayCommand]
    private void PerSpotDriftReferenceGlobal()
    {
        var dataAccessor = GetDataAccessor();
        
        
        var regions = SampleSpotGroups.SelectMany(s => s);

        var ranges =
            SampleFlowPhases?.Where(s => s.UseForDriftCorrection) ??
            Enumerable.Empty<SampleFlowPhase>();
        
        // Unlike the local variant, all windows are concatenated first and centered once with a
        // single mean, so offsets between phases stay in the data and affect the slope.
        double[] reference = ranges.SelectMany(s => experimentData.DriftProfileReference.Skip(s.T0+ s.T3).Take(s.TEnd - s.T3)).ToArray();
        double referenceAverage = reference.Average();
        for (int i = 0; i < reference.Length; i++)
        {
            reference[i] -= referenceAverage;
        }

        var ret = new (double,double)[dataAccessor.NRow][];
        for (int i = 0; i < ret.Length; i++)
        {
            ret[i] = new (double, double)[dataAccessor.NCol];
        }

        foreach (var region in regions)
        {
            var curves = dataAccessor[region, true, correctDrift: false, UnitMode.DRU];

            // The spot curves are cut from the same windows as the reference, so all three arrays
            // have the same length.
            double[] curve1 = ranges.SelectMany(s => curves.Item1.Skip(s.T0 + s.T3).Take(s.TEnd - s.T3)).ToArray();
            double curve1Average = curve1.Average();
            for (int i = 0; i < reference.Length; i++)
            {
                curve1[i] -= curve1Average;
            }
            
            double[] curve2 = ranges.SelectMany(s => curves.Item3.Skip(s.T0 + s.T3).Take(s.TEnd - s.T3)).ToArray();
            double curve2Average = curve2.Average();
            for (int i = 0; i < reference.Length; i++)
            {
                curve2[i] -= curve2Average;
            }
            
            double beta1 = SimpleRegression.FitThroughOrigin(reference, curve1);
            double beta2 = SimpleRegression.FitThroughOrigin(reference, curve2);
            ret[region.Row][region.Col] = (beta1, beta2);
        }
        dataAccessor.DriftFactors = ret;
    }

    [RelayCommand]
    private void CheckBaselineDrift(object fittingRange)
    {
        var dataAccessor = GetDataAccessor();
        
        Plot plot = new Plot();
        plot.Axes.Bottom.TickGenerator = new SPRiTickGenerator();
        
        double[] refDrift = dataAccessor.DriftProfileReference.ToArray();
        // Only the first phase flagged for drift correction sets the centering window. First
        // throws when no phase is flagged.
        var range = SampleFlowPhases.First(s => s.UseForDriftCorrection);
        double refDriftAvg = refDrift.Skip(range.T0 + range.T3).Take(range.TEnd - range.T3).Average();
        // Centering the whole reference on that window's mean makes the scaled drift and the
        // centered measured curve both average zero over the same frames, so the two can be
        // compared directly.
        for (int i = 0; i < refDrift.Length; i++) refDrift[i] -= refDriftAvg;
        
        
        var grp = fittingRange as IGrouping<string, SampleSpotDisplayModel>;
        if (grp != null)
        {
            foreach (var spot in grp)
            {
                var curves = dataAccessor[spot, denoise: true, correctDrift: false, UnitMode.DRU];
                // The slope pair is looked up by the spot's grid position; Item1 scales the
                // reference for set 1 and Item2 for set 2.
                var driftFactor = dataAccessor.DriftFactors[spot.Row][spot.Col];
                
                //set 1
                
                double set1Avg = curves.Item1.Skip(range.T0 + range.T3).Take(range.TEnd - range.T3).Average();
                
                double[] drift1 = new double[refDrift.Length];
                
                for (int i = 0; i < refDrift.Length; i++)
                {
                    // The window mean is subtracted in place from the array the accessor returned.
                    // For example, a reference value of 0.5 with a factor of 2 gives a drift value
                    // of 1.0.
                    curves.Item1[i] -= set1Avg;
                    drift1[i] = refDrift[i] * driftFactor.Item1;
                }
                


                
                //set 2
                double set2Avg = curves.Item3.Skip(range.T0 + range.T3).Take(range.TEnd - range.T3).Average();
                double[] drift2 = new double[refDrift.Length];
                
                for (int i = 0; i < refDrift.Length; i++)
                {
                    curves.Item3[i] -= set2Avg;
                    drift2[i] = refDrift[i] * driftFactor.Item2;
                }
                
                
                
                
                
                
                                
                // Each measured curve is drawn thick and its predicted drift thin in the same
                // color, so every pair reads together.
                var plt = plot.Add.Signal(curves.Item1);
                plt.LineWidth = 4;
                plot.Add.Signal(drift1, color: plt.Color);
                
                var plt2 = plot.Add.Signal(curves.Item3);
                plt2.LineWidth = 4;
                plot.Add.Signal(drift2, color: plt2.Color);

            }
        }
        
        
        WpfPlotViewer.Launch(plot);
    }

}
