/*
 * Runs the analysis commands of the experiment model over a grid of sample spots and a list of
 * flow phases. CheckBackgroundConsistency and ComputeNoise read each spot's time series through
 * the data accessor. The first draws brightness and sensitivity maps and scatter plots; the second
 * copies per-phase noise to the clipboard as tab-separated text. ExtractDataOnly fills a
 * row-by-column readout table for every phase, and SetupNegCtrl and ScreenDataOnly then read those
 * tables: negative-control spots set each phase's LowCut, and screening applies the filter to
 * every readout. AnalyzeAll runs calibration, extraction, outlier cleansing, cut-off setup,
 * screening and fitting in that order, because each step uses what the step before stored on the
 * phases.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using MathNet.Numerics.Optimization.ObjectiveFunctions;
using MathNet.Numerics.Statistics;
using OpenCvSharp;
using WeltaDor;
using WelreDor.BindingModels;
using ScottPlot;
using System.Numerics;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;

namespace WelreDor;
public partial class SPRiExperimentDataModel : ObservableObject
{
    /// <summary>
    /// Builds heat maps of the third series r (titled Background) over the grid. It then builds
    /// scatter plots that compare r-based points (legend Backgrounds) with points from the first
    /// series c (legend Spots), and shows every plot at the end. Only phases whose RelativeRU is
    /// not NaN take part, and phase zero anchors the chained points of the later phases.
    /// </summary>
    [RelayCommand]
    private void CheckBackgroundConsistency()
    {
        var accessor = GetDataAccessor();
        var spots = GetSampleSpots().ToList();
        // A null SampleFlowPhases counts as empty, and so does a list with every RelativeRU NaN;
        // in both cases the method returns without plotting.
        var assays = SampleFlowPhases?.Where(s => !float.IsNaN(s.RelativeRU)).ToList() ?? [];
        if (assays.Count == 0)
        {
            return;
        }
        // Arrays cover the whole grid and are indexed through yy(row, col). Cells that no sample
        // spot fills stay at zero and are included when the mean and standard deviation are taken
        // below.
        var brightness = new double[accessor.NRow * accessor.NCol];
        var sensitivity = new double[accessor.NRow * accessor.NCol];
        var spotBrightness = new double[accessor.NRow * accessor.NCol];
        var spotSensitivity = new double[accessor.NRow * accessor.NCol];
        int yy(int row, int col) => row * accessor.NCol + col;
        // Holds one point list per phase. Each spot appends exactly one point to every list, so
        // index k in any list belongs to the k-th spot, and the paired plots at the end rely on
        // that.
        var spBrightvsSensi = new List<List<Coordinates>>();
        var bkBrightvsSensi = new List<List<Coordinates>>();
        foreach (var assay in assays)
        {
            spBrightvsSensi.Add([]);
            bkBrightvsSensi.Add([]);
        }
        foreach (var spot in spots)
        {
            // Denoising and drift correction are off, and the values come in FixedPlateau units.
            var (c, i, r) = accessor[spot, false, false, UnitMode.FixedPlateau];
            int Yindex = yy(spot.Row, spot.Col);
            // Brightness is the mean of the TStart samples that begin at T0; Take counts samples
            // and is not an end index.
            brightness[Yindex] = r.Skip(assays[0].T0).Take(assays[0].TStart).Average();
            // Sensitivity is RelativeRU divided by the step between two means: the one over
            // [T0+T2, T0+TPeak) minus the one over [T0+T3, T0+T4). For example, RelativeRU 100 and
            // a step of 2 give 50 RU/AU. A zero step gives an infinite or NaN sensitivity.
            sensitivity[Yindex] = r.Skip(assays[0].T0 + assays[0].T2).Take(assays[0].TPeak - assays[0].T2).Average();
            sensitivity[Yindex] -= r.Skip(assays[0].T0 + assays[0].T3).Take(assays[0].T4 - assays[0].T3).Average();
            sensitivity[Yindex] = assays[0].RelativeRU / sensitivity[Yindex];
            // The same brightness and sensitivity are computed from the first series c for the
            // Spots points.
            spotBrightness[Yindex] = c.Skip(assays[0].T0).Take(assays[0].TStart).Average();
            spotSensitivity[Yindex] = c.Skip(assays[0].T0 + assays[0].T2).Take(assays[0].TPeak - assays[0].T2).Average();
            spotSensitivity[Yindex] -= c.Skip(assays[0].T0 + assays[0].T3).Take(assays[0].T4 - assays[0].T3).Average();
            spotSensitivity[Yindex] = assays[0].RelativeRU / spotSensitivity[Yindex];
            bkBrightvsSensi[0].Add(new Coordinates(brightness[Yindex], sensitivity[Yindex]));
            spBrightvsSensi[0].Add(new Coordinates(spotBrightness[Yindex], spotSensitivity[Yindex]));
            // Each later phase is measured against the point this spot just added for the previous
            // phase, read with Last(). This works only because all per-phase lists are filled in
            // step within the same spot iteration.
            for (int j = 1; j < assays.Count; j++)
            {
                double dR = r.Skip(assays[j].T0 + assays[j].T2).Take(assays[j].TPeak - assays[j].T2).Average();
                dR -= r.Skip(assays[j].T0 + assays[j].T3).Take(assays[j].T4 - assays[j].T3).Average();
                // dAU turns the previous phase's RelativeRU into signal units using the previous
                // sensitivity. X advances by dAU, and the new sensitivity is the rise in
                // RelativeRU divided by the step left after subtracting dAU. For example, previous
                // RelativeRU 100 at 50 RU/AU gives dAU 2; then RelativeRU 200 with dR 5 gives Y =
                // 100 / 3 ≈ 33.3.
                double dAU = assays[j - 1].RelativeRU / bkBrightvsSensi[j - 1].Last().Y;
                bkBrightvsSensi[j].Add(new Coordinates(bkBrightvsSensi[j - 1].Last().X + dAU,
                    (assays[j].RelativeRU - assays[j - 1].RelativeRU) / (dR - dAU)));
                // Repeats the same chaining for the first series c, which gives the Spots points.
                double dI = c.Skip(assays[j].T0 + assays[j].T2).Take(assays[j].TPeak - assays[j].T2).Average();
                dI -= c.Skip(assays[j].T0 + assays[j].T3).Take(assays[j].T4 - assays[j].T3).Average();
                double idAU = assays[j - 1].RelativeRU / spBrightvsSensi[j - 1].Last().Y;
                spBrightvsSensi[j].Add(new Coordinates(spBrightvsSensi[j - 1].Last().X + idAU,
                    (assays[j].RelativeRU - assays[j - 1].RelativeRU) / (dI - idAU)));
            }
        }
        var plots = new List<Plot>();
        {
            var plot = new Plot();
            var colormap = new ScottPlot.Colormaps.Thermal();
            // The colour position is (v − mean) × 0.5 / sd + 0.5. The mean therefore sits at
            // mid-map, and one standard deviation moves half the map, so mean + sd lands at 1.0.
            var (u, d) = Statistics.MeanStandardDeviation(brightness);
            plot.Title("Background Brightness");
            for (int j = 0; j < accessor.NRow; j++)
            {
                for (int i = 0; i < accessor.NCol; i++)
                {
                    // Column i spans x from i+0.5 to i+1.5, and row j is drawn downward at
                    // negative y, so row zero appears at the top.
                    var rect = plot.Add.Rectangle(i + 0.5, i + 1.5, -0.5 - j, -1.5 - j);
                    rect.LineWidth = 0;
                    rect.FillColor = colormap.GetColor((brightness[yy(j, i)] - u) * 0.5 / d + 0.5);
                }
            }
            // The annotation prints the mean minus and plus two standard deviations.
            plot.Add.Annotation($"{u - 2 * d:F2} ~ {u + 2 * d:F2}");
            plots.Add(plot);
            {
                var pl2 = new Plot();
                var color = new ScottPlot.Colormaps.Thermal();
                // Applies the same colour mapping to the r-based sensitivity, in RU/AU.
                var (bk, bd) = Statistics.MeanStandardDeviation(sensitivity);
                pl2.Title("Background Sensitivity");
                for (int j = 0; j < accessor.NRow; j++)
                {
                    for (int i = 0; i < accessor.NCol; i++)
                    {
                        var rect = pl2.Add.Rectangle(i + 0.5, i + 1.5, -0.5 - j, -1.5 - j);
                        rect.LineWidth = 0;
                        rect.FillColor = color.GetColor((sensitivity[yy(j, i)] - bk) * 0.5 / bd + 0.5);
                    }
                }
                pl2.Add.Annotation($"{bk - 2 * bd:F2} ~ {bk + 2 * bd:F2} RU/AU");
                plots.Add(pl2);


                {
                    // now sensitivity vs brightness
                    var bsvssp = new Plot();
                    plots.Add(bsvssp);
                    // Each phase list becomes its own scatter with the same legend text, so the
                    // legend repeats the label once per phase.
                    foreach (var curve in bkBrightvsSensi)
                    {
                        bsvssp.Add.ScatterPoints(curve).LegendText = "Backgrounds";
                    }
                    foreach (var curve in spBrightvsSensi)
                    {
                        bsvssp.Add.ScatterPoints(curve).LegendText = "Spots";
                    }
                    bsvssp.Title("Sensitivity vs Brightness");
                    bsvssp.XLabel("Brightness");
                    bsvssp.YLabel("Sensitivity RU/AU");
                    bsvssp.ShowLegend(ScottPlot.Alignment.UpperRight);
                    {
                        // now sensitivity vs brightness
                        var bsvssp2 = new Plot();
                        plots.Add(bsvssp2);
                        foreach (var curve in bkBrightvsSensi)
                        {
                            bsvssp2.Add.ScatterPoints(curve);
                        }
                        bsvssp2.Title("Sensitivity vs Brightness Backgrounds");
                        bsvssp2.XLabel("Brightness");
                        bsvssp2.YLabel("Sensitivity RU/AU");
                        bsvssp2.ShowLegend(ScottPlot.Alignment.UpperRight);
                        {
                            var bsvssp3 = new Plot();
                            plots.Add(bsvssp3);
                            foreach (var curve in spBrightvsSensi)
                            {
                                bsvssp3.Add.ScatterPoints(curve);
                            }
                            bsvssp3.Title("Sensitivity vs Brightness Spots");
                            bsvssp3.XLabel("Brightness");
                            bsvssp3.YLabel("Sensitivity RU/AU");


                            {
                                // now sensitivity vs brightness
                                var bsvssp4 = new Plot();
                                plots.Add(bsvssp4);
                                foreach (var curve in bkBrightvsSensi)
                                {
                                    // Inverting Y turns RU/AU into AU/RU; a sensitivity of zero
                                    // maps to infinity and an infinite one maps to zero.
                                    bsvssp4.Add.ScatterPoints(curve.Select(s => new Coordinates(s.X, 1 / s.Y)).ToList()).LegendText = "Backgrounds";
                                }
                                foreach (var curve in spBrightvsSensi)
                                {
                                    bsvssp4.Add.ScatterPoints(curve.Select(s => new Coordinates(s.X, 1 / s.Y)).ToList()).LegendText = "Spots";
                                }
                                bsvssp4.Title("Sensitivity vs Brightness");
                                bsvssp4.XLabel("Brightness");
                                bsvssp4.YLabel("Sensitivity AU/RU");
                                bsvssp4.ShowLegend(ScottPlot.Alignment.UpperRight);
                                {
                                    // now sensitivity vs brightness
                                    var bsvssp5 = new Plot();
                                    plots.Add(bsvssp5);
                                    foreach (var curve in bkBrightvsSensi)
                                    {
                                        bsvssp5.Add.ScatterPoints(curve.Select(s => new Coordinates(s.X, 1 / s.Y)).ToList());
                                    }
                                    bsvssp5.Title("Sensitivity vs Brightness Backgrounds");
                                    bsvssp5.XLabel("Brightness");
                                    bsvssp5.YLabel("Sensitivity AU/RU");
                                    bsvssp5.ShowLegend(ScottPlot.Alignment.UpperRight);
                                    {
                                        var bsvssp6 = new Plot();
                                        plots.Add(bsvssp6);
                                        foreach (var curve in spBrightvsSensi)
                                        {
                                            bsvssp6.Add.ScatterPoints(curve.Select(s => new Coordinates(s.X, 1 / s.Y)).ToList());
                                        }
                                        bsvssp6.Title("Sensitivity vs Brightness Spots");
                                        bsvssp6.XLabel("Brightness");
                                        bsvssp6.YLabel("Sensitivity AU/RU");
                                        // With two or more phases, each spot's phase-zero
                                        // sensitivity is paired with its phase-one X value,
                                        // matched by index i across the lists.
                                        if (bkBrightvsSensi.Count > 1)
                                        {
                                            var bvsdbsp1 = new Plot();
                                            bvsdbsp1.Title("Backgrounds Sensitivity vs dSensitivity");
                                            var bvsdbsp2 = new Plot();
                                            bvsdbsp2.Title("Spots Sensitivity vs dSensitivity");
                                            plots.Add(bvsdbsp1);
                                            plots.Add(bvsdbsp2);

                                            var x = spots.Select((s, i) => new Coordinates(bkBrightvsSensi[0][i].Y, bkBrightvsSensi[1][i].X)).ToList();
                                            var y = spots.Select((s, i) => new Coordinates(spBrightvsSensi[0][i].Y, spBrightvsSensi[1][i].X)).ToList();
                                            bvsdbsp1.Add.ScatterPoints(x);
                                            bvsdbsp2.Add.ScatterPoints(y);
                                        }
                                        // With three or more phases, phase-one sensitivity is
                                        // paired with phase-two X in the same way.
                                        if (bkBrightvsSensi.Count > 2)
                                        {
                                            var bvsdbsp1 = new Plot();
                                            bvsdbsp1.Title("backgrounds dSensitivity1 vs dSensitivity2");
                                            var bvsdbsp2 = new Plot();
                                            bvsdbsp2.Title("spots dSensitivity1 vs dSensitivity2");
                                            plots.Add(bvsdbsp1);
                                            plots.Add(bvsdbsp2);

                                            var x = spots.Select((s, i) => new Coordinates(bkBrightvsSensi[1][i].Y, bkBrightvsSensi[2][i].X)).ToList();
                                            var y = spots.Select((s, i) => new Coordinates(spBrightvsSensi[1][i].Y, spBrightvsSensi[2][i].X)).ToList();
                                            bvsdbsp1.Add.ScatterPoints(x);
                                            bvsdbsp2.Add.ScatterPoints(y);
                                        }
                                        // Shows the whole list once, after the last plot has been
                                        // added, so every plot built above appears.
                                        plots.ShowPlots();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies a tab-separated table to the clipboard. It holds a note line, then a header with one
    /// PhaseT0 column per phase, then one row per sample spot. Each row has the 1-based row and
    /// column, RatioRadius × 14000, and per phase the standard deviation of the second series i
    /// over the TStart samples from T0. Any exception, including one from a null SampleFlowPhases,
    /// ends in an "Analysis Error" box and nothing is copied.
    /// </summary>
    [RelayCommand]
    public void ComputeNoise()
    {
        try
        {
            var accessor = GetDataAccessor();
            var sb = new StringBuilder();
            sb.AppendLine("In unit of RU or 1e-6 R.I.U. Without Calibration 1AU is assumed to be 80.");
            sb.Append("Row\tCol\tSize (radius um)");
            foreach (var assay in SampleFlowPhases)
            {
                sb.Append($"\tPhase{assay.T0}");
            }
            sb.AppendLine();
            foreach (var row in GetSampleSpots())
            {
                sb.Append($"{row.RowPlusOne}\t{row.ColPlusOne}\t{row.RatioRadius * 14000d}");
                // ComputeNoiseDeNoise fills the denoise slot, drift correction is always requested,
                // and values come in FixedTick units.
                var (c, i, r) = accessor[row, ComputeNoiseDeNoise, true, UnitMode.FixedTick];
                foreach (var assay in SampleFlowPhases)
                {
                    // Unless ComputeNoiseAUUnit is set, the deviation is scaled by the 80 RU per
                    // AU given in the note line, so 0.01 becomes 0.8.
                    sb.Append($"\t{i.Skip(assay.T0).Take(assay.TStart).StandardDeviation() * (ComputeNoiseAUUnit ? 1 : 80)}");
                }
                sb.AppendLine();
            }
            Clipboard.SetText(sb.ToString());
            MessageBox.Show("Data Copied To Clipboard, Paste in Excel to view");
        }
        catch
        {
            MessageBox.Show("Analysis Error");
        }
    }




    /// <summary>
    /// Runs the full pipeline in this order: IndependentGlycerolCalibration, extraction, then
    /// cleansing, negative-control cut-offs and screening under one progress scope, then fitting.
    /// ContinueWith without options runs each step whatever the outcome of the step before, so
    /// extraction starts even if calibration faulted.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task AnalyzeAll(CancellationToken ct)
    {
        return IndependentGlycerolCalibration(ct).ContinueWith(t =>
        {
            // Wait blocks this continuation until extraction ends. If the extraction task is
            // faulted, such as "Task Occupied", Wait throws; this faults the continuation, and the
            // next continuation sees that fault.
            ExtractDataOnly().Wait();
            return;
        }).ContinueWith(t =>
        {
            // t is the extraction continuation. A fault there stops screening, but the fitting
            // continuation below still runs because it does not depend on success.
            if (t.IsFaulted)
            {
                throw new InvalidOperationException("Previous Task Exception");
            }
            using (ProgressBarManager.InitProgress("Screening Hits"))
            {
                // The order matters: outliers are excluded before cut-offs are taken from the
                // negative controls, and screening reads the cut-offs just set.
                DataCleansing();
                SetupNegCtrl();
                ScreenDataOnly();
            }
        }).ContinueWith(t =>
        {
            PerformFitting(null, ct).Wait();
        });
    }

    (int start, int end, double score) FindSharpTurn(double[] curve, int window = 16)
    {
        // dyn holds the squared second difference with stride window: curve[i] + curve[i+2w] −
        // 2·curve[i+w], indexed by the left end. The curve must be longer than 2·window. At
        // exactly 2·window the array is empty and Max throws; anything shorter gives a negative
        // size and the allocation throws.
        var dyn = new double[curve.Length - window - window];
        for (int i = 0; i < dyn.Length; i++)
        {
            dyn[i] = curve[i + window + window] + curve[i] - curve[i + window] - curve[i + window];
            dyn[i] = dyn[i] * dyn[i];
        }
        // UR2 is eight times the mean of dyn. SCORE is twice the mean divided by the peak, so it
        // runs from 2 / dyn.Length when one spike holds all the energy up to 2 when all values are
        // equal. It is NaN for a straight line, where every dyn value is 0.
        double SRE = dyn.Sum();
        double UR2 = 8 * SRE / dyn.Length;
        double SCORE = SRE * 2 / (dyn.Max() * dyn.Length);
        int turnstart = 0;
        int turnend = 0;
        // turnstart is the first strict local maximum of dyn above UR2, and the mirrored loop
        // below finds the last one. The two end positions of dyn are never picked.
        for (int i = 1; i < dyn.Length - 1; i++)
        {
            if (dyn[i] > UR2 && dyn[i] > dyn[i - 1] && dyn[i] > dyn[i + 1])
            {
                turnstart = i;
                break;
            }
        }
        for (int i = dyn.Length - 2; i > 0; i--)
        {
            if (dyn[i] > UR2 && dyn[i] > dyn[i - 1] && dyn[i] > dyn[i + 1])
            {
                turnend = i;
                break;
            }
        }
        // Adding window moves each index to the middle sample, curve[i+window], of its stencil.
        // When no peak qualifies, both indices come back as window.
        return (turnstart + window, turnend + window, SCORE);
    }


    /// <summary>
    /// Returns one of three tasks. A completed task when there is no accessor; a faulted "Task
    /// Occupied" task when the progress handle is not valid; otherwise a background task that
    /// rebuilds every phase's readout table.
    /// </summary>
    private Task? ExtractDataOnly()
    {
        var accessor = GetDataAccessor();
        if (accessor is null)
        {
            return Task.CompletedTask;
        }
        // The phases are copied to a list before the background task starts, so the task works on
        // the phases present at call time.
        var timeSetups = SampleFlowPhases.ToList();
        var opt_progress = ProgressBarManager.InitProgress("Extracting Data");
        if (opt_progress.IsValid)
        {
            return Task.Run(() =>
            {
                // The lock on this instance keeps out other code that locks the same object while
                // the tables are rebuilt.
                lock (this)
                {
                    try
                    {
                        opt_progress.TotalValue = accessor.NRow * accessor.NCol;
                        foreach (var timeSetup in timeSetups)
                        {
                            // Every phase gets a fresh NRow × NCol table that replaces earlier
                            // results; cells without a sample spot stay null.
                            timeSetup.assosiatedFilterResults = new SampleSpotFilterReadOut[accessor.NRow][];
                            for (int i = 0; i < accessor.NRow; i++)
                            {
                                timeSetup.assosiatedFilterResults[i] = new SampleSpotFilterReadOut[accessor.NCol];
                            }
                        }
                        foreach (var entry in GetSampleSpots())
                        {
                            // Each spot's three series are read once, with denoising on and in the
                            // configured UnitCalibrationMode, and all phases share them. Each
                            // SampleSpotFilterReadOut receives the series together with its own
                            // phase.
                            var (AU_Values, AU_DOUBLE_DERIVE, RU_Values) = accessor[entry, correctDrift: false, denoise: true, unitCorrection: UnitCalibrationMode];
                            for (int i = 0; i < timeSetups.Count; i++)
                            {
                                var result = new SampleSpotFilterReadOut((AU_Values, AU_DOUBLE_DERIVE, RU_Values), timeSetups[i]);
                                timeSetups[i].assosiatedFilterResults[entry.Row][entry.Col] = result;
                            }
                            opt_progress.ProcessedValue = opt_progress.ProcessedValue + 1;
                        }
                    }
                    catch { }
                    finally
                    {
                        // Disposal in finally ends the progress scope even after an error, which
                        // the empty catch otherwise hides; the returned task then still completes
                        // normally.
                        opt_progress.Dispose();
                    }
                }
            });
        }
        return Task.FromException(new InvalidOperationException("Task Occupied"));
    }

    /// <summary>
    /// Refreshes after extraction whatever its outcome, including the "Task Occupied" fault.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ExtractData()
    {
        return ExtractDataOnly().ContinueWith(t =>
        {
            RefreshData();
        });
    }

    /// <summary>
    /// Recomputes the cut-offs and then screens. ScreenDataOnly already refreshes, and RefreshData
    /// runs once more after it. Exceptions from any of these steps are swallowed.
    /// </summary>
    [RelayCommand]
    private void ControlAndScreen()
    {
        try
        {
            SetupNegCtrl();
            ScreenDataOnly();
            RefreshData();
        }
        catch { }
    }
    /// <summary>
    /// Excludes outliers in every group with more than three members, unless the group's
    /// UserMarkRating is negative. The groups are copied to a list first, so the loop is not
    /// enumerating SampleSpotGroups while ExcludeOutliersFromAnalysis runs.
    /// </summary>
    [RelayCommand]
    private void DataCleansing()
    {
        foreach (var spotGroup in SampleSpotGroups.Where(s => s.Count() > 3 && !(s.UserMarkRating < 0)).ToList())
        {
            ExcludeOutliersFromAnalysis(spotGroup);
        }
    }

    /// <summary>
    /// Sets LowCut, NegativeMean and NegativeStdev on each phase that has readouts and is not
    /// LowCutLocked. The values come from the AssosiationReadOut of the negative-control spots.
    /// </summary>
    [RelayCommand]
    private void SetupNegCtrl()
    {
        var avaliableFilter = new List<SampleFlowPhase>();
        foreach (var flows in SampleFlowPhases)
        {
            if (flows.AssosiatedFilterResults is not null)
            {
                avaliableFilter.Add(flows);
            }
        }

        var PBS_Wells = new List<SampleSpot>();
        foreach (var row in GetSampleSpots())
        {
            // Negative controls match these exact names, or any name that ends in "Blank" in any
            // letter case, such as "plateBLANK". Other spellings, such as "nEg", do not match.
            switch (row.Name)
            {
                case "PBS":
                case "Neg":
                case "NEG":
                case "neg":
                case "DMSO":
                case "Blank":
                case "BLANK":
                case "blank":
                case "Negative":
                case "NEGATIVE":
                case "negative":
                case "Buffer":
                case "BUFFER":
                case "buffer":
                    PBS_Wells.Add(row);
                    break;
                default:
                    if (row.Name.EndsWith("Blank", StringComparison.OrdinalIgnoreCase))
                    {
                        PBS_Wells.Add(row);
                    }
                    break;
            }
        }
        foreach (var availableFilter in avaliableFilter)
        {
            if (!availableFilter.LowCutLocked)
            {
                // The mean and standard deviation divide by the count. For example, readouts 1, 2
                // and 3 give mean 2 and deviation ≈ 0.816, and with ScreeningSNR 3 the LowCut is ≈
                // 4.45. A single control gives deviation 0, so LowCut equals its readout.
                double mean = 0;
                foreach (var pbs in PBS_Wells)
                {
                    mean += availableFilter.AssosiatedFilterResults[pbs.Row][pbs.Col].AssosiationReadOut;
                }
                mean /= PBS_Wells.Count;
                double var = 0;
                foreach (var pbs in PBS_Wells)
                {
                    var += Math.Pow(availableFilter.AssosiatedFilterResults[pbs.Row][pbs.Col].AssosiationReadOut - mean, 2);
                }
                var /= PBS_Wells.Count;
                var = Math.Sqrt(var);
                availableFilter.LowCut = (float)(mean + ScreeningSNR * var);
                availableFilter.NegativeMean = (float)mean;
                availableFilter.NegativeStdev = (float)var;
                // With no control spots the mean is 0/0, which is NaN. LowCut then falls back to
                // the mean and, if that is also NaN, to 0, while NegativeMean and NegativeStdev
                // keep NaN.
                if (float.IsNaN(availableFilter.LowCut))
                {
                    availableFilter.LowCut = (float)mean;
                }
                if (float.IsNaN(availableFilter.LowCut))
                {
                    availableFilter.LowCut = 0;
                }
            }
        }
    }

    /// <summary>
    /// Applies the filter to every readout of every phase that has a table, then refreshes the
    /// view.
    /// </summary>
    [RelayCommand]
    private void ScreenDataOnly()
    {
        foreach (var phase in SampleFlowPhases)
        {
            if (phase.AssosiatedFilterResults is not null)
            {
                foreach (var readOut in phase.AssosiatedFilterResults)
                {
                    foreach (var aReadout in readOut)
                    {
                        // The regeneration residual passed is 1.5 when TFin − TEnd is under 160,
                        // and ScreeningRegenResidual otherwise. For example, TEnd 300 and TFin 420
                        // give 120, so 1.5 is used.
                        aReadout?.ApplyFilter(phase, (phase.TFin - phase.TEnd) < 160 ? 1.5f : (float)ScreeningRegenResidual);
                    }
                }
            }
        }
        RefreshData();
    }

    /// <summary>
    /// This property is not serialized: only CurveFittingModelName is kept, and each read looks the
    /// model up again.
    /// </summary>
    [XmlIgnore]
    public AbstractBindingDataModel CurveFittingModel
    {
        get
        {
            // The first model whose ModelName equals the stored name exactly wins; an unknown or
            // unset name yields Default.
            foreach (var i in AbstractBindingDataModel.AvaliableModels)
            {
                if (i.ModelName == CurveFittingModelName)
                {
                    return i;
                }
            }
            return AbstractBindingDataModel.Default;
        }
        set
        {
            // Setting stores only the name, so a model that is not in AvaliableModels reads back
            // as Default instead of the instance that was set.
            CurveFittingModelName = value.ModelName;
        }
    }
}
