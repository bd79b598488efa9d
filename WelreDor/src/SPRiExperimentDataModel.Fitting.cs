/*
 * Exports fitted kinetics to a zip archive and runs the per-spot curve fits that produce them.
 * CurveFittingExport asks for a file name and then, on a background task, writes four things: the
 * names of user-excluded spots, a tab-separated data file and a JPEG plot for every sample spot,
 * and a CSV summary built up row by row while the spots are written. FitCurves goes through each
 * phase group in FittedKinetics and starts one task per non-reference spot. Each task fits or
 * only screens the spot and stores its result in the group's FittingResults grid at the spot's row
 * and column. The export reads that same grid through ExperimentFittingResults, so spots whose
 * fits are still running are exported without kinetic values.
 */
using AvalonDock.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using MathNet.Numerics;
using MathNet.Numerics.Statistics;
using Microsoft.Win32;
using WeltaDor;
using ScottPlot;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using static WeltaDor.SampleFlowPhase;

namespace WelreDor
{
    public partial class SPRiExperimentDataModel
    {
        /// <summary>
        /// Returns as soon as the background task is started; the archive is written later, and the
        /// task handle is not awaited here.
        /// </summary>
        public void CurveFittingExport()
        {
            var dlg = new SaveFileDialog
            {
                Filter = "Kinetics Analysis Result | *.zip"
            };
            if (dlg.ShowDialog() != true)
                return;

            // The fitting results and the spot list are read on the calling thread, before the
            // task starts, so the export uses these snapshots.
            var expKin = this.ExperimentFittingResults;
            var sps = this.GetSampleSpots();
            var progress = ProgressBarManager.InitProgress("Exporting Kinetics");

            var t = Task.Factory.StartNew(() =>
            {
                try
                {
                    using var fileStream = new FileStream(dlg.FileName, FileMode.Create);
                    using var archive = new ZipArchive(fileStream, ZipArchiveMode.Create);

                    // Uses the phases from the fitting results when there are any; otherwise it
                    // uses every sample flow phase not excluded from analysis, and an empty list
                    // when neither exists.
                    var flowPhases = (expKin != null ? expKin.FittingPhases : this.SampleFlowPhases?.Where(s => !s.ExcludeFromAnalysis).ToList()) ?? new List<SampleFlowPhase>();
                    // The latest TReBase sets how many time rows each data file gets; with no
                    // phases it is zero, so no rows are written.
                    var maxTime = flowPhases.Count == 0 ? 0 : flowPhases.Max(s => s.TReBase);
                    var dataAccessor = this.GetDataAccessor();
                    var invalidFileNames = Path.GetInvalidFileNameChars();
                    {
                        using var markedStream2 = archive.CreateEntry("ExcludedSpots.txt").Open();
                        using var markedWriter = new StreamWriter(markedStream2);

                        // Spots the user rated below zero are grouped by name, so each name is
                        // listed once, in sorted order.
                        foreach (var i in this.GetSampleSpots().Where(s => s.UserMarkRating < 0).GroupBy(s => s.Name).OrderBy(s => s.Key).ToList())
                            markedWriter.WriteLine(i.Key);
                    }


                    var sb = new StringBuilder();
                    // Each data row appended below follows this column order; a spot without a
                    // full kinetic fit stops after the Regeneration column.
                    sb.AppendLine("Row,Col,Name,Excluded,CAS,SMILES,Signal, SNR, Regeneration,KD,KOn1,KOff1,QualityChi,QualityRSq");

                    foreach (var i in sps)
                    {
                        var cat = i.Molecule?.Cat;
                        var name = i.Name;
                        // A category or name that is null or holds a character not allowed in file
                        // names is replaced by a fixed placeholder, so the entry name stays valid.
                        if (cat == null || cat.IndexOfAny(invalidFileNames) != -1)
                            cat = "CatInvalid";
                        if (name == null || name.IndexOfAny(invalidFileNames) != -1)
                            name = "NameInvalid";

                        // Row and column are padded to three digits, e.g. row 3, column 12,
                        // category A and name X give "003-012-A-X".
                        var baseName = $"{i.RowPlusOne:D3}-{i.ColPlusOne:D3}-{cat}-{name}";

                        // fr is set only when the stored result is a full SampleSpotKinetics; frB
                        // also covers screening-only base results, so signal, SNR and regeneration
                        // can be written without a fit.
                        var fr = expKin?.FittingResults?[i.Row]?[i.Col] as SampleSpotKinetics;
                        var frB = expKin?.FittingResults?[i.Row]?[i.Col];


                        {
                            using var dataStream2 = archive.CreateEntry($"{baseName}.txt", CompressionLevel.Fastest).Open();
                            using var dataWriter = new StreamWriter(dataStream2);
                            sb.Append($"\"{i.RowPlusOne}\",\"{i.ColPlusOne}\",\"{i.Name}\",");

                            sb.Append($"\"{(i.UserMarkRating < 0)}\",\"{i.Molecule?.CAS}\",\"{i.Molecule?.SMILES}\",");
                            // Signal is scaled by 100 here and in the data file; SNR and
                            // regeneration are written unscaled.
                            sb.Append($"\"{frB?.Signal * 100}\",\"{frB?.SNR}\",\"{frB?.Regeneration}\",");
                            if (fr != null)
                                sb.Append($"\"{fr.KD}\",\"{fr.KOn1}\",\"{fr.KOff1}\",\"{fr.QualityChi}\",\"{fr.QualityRSq}\"");

                            sb.AppendLine();

                            dataWriter.WriteLine($"Spot Name:\t{i.Name}");
                            dataWriter.WriteLine($"Spot Row:\t{i.RowPlusOne}");
                            dataWriter.WriteLine($"Spot Col:\t{i.ColPlusOne}");
                            dataWriter.WriteLine($"Cat:\t{i.Molecule?.Cat}");

                            dataWriter.WriteLine($"CAS:\t{i.Molecule?.CAS}");
                            dataWriter.WriteLine($"SMILE:\t{i.Molecule?.SMILES}");
                            dataWriter.WriteLine();


                            dataWriter.WriteLine($"Signal:\t{frB?.Signal * 100}");
                            dataWriter.WriteLine($"Regeneration Residual:\t{frB?.Regeneration}");
                            dataWriter.WriteLine($"SNR:\t{frB?.SNR}");

                            dataWriter.WriteLine($"Comment:\t{frB?.Comment}");
                            dataWriter.WriteLine($"Fitting Performed:\t{fr != null}");
                            dataWriter.WriteLine();


                            dataWriter.WriteLine($"Fitting Successful:\t{fr?.IsFittingSuccessful??false}");
                            dataWriter.WriteLine($"Fitting Model:\t{expKin?.FittingModelName}");


                            dataWriter.WriteLine($"KD:\t{fr?.KD}");
                            dataWriter.WriteLine($"KOn:\t{fr?.KOn1}");
                            dataWriter.WriteLine($"KOff:\t{fr?.KOff1}");
                            dataWriter.WriteLine($"RMax:\t{fr?.RMax * 100}");
                            dataWriter.WriteLine($"Chi:\t{fr?.QualityChi * 100}");
                            dataWriter.WriteLine($"R^2:\t{fr?.QualityRSq}");
                            dataWriter.WriteLine();

                            // This block is a table with one column per flow phase, listing that
                            // phase's concentration and the spot's filter readouts.
                            dataWriter.Write("\t");
                            foreach (var j in flowPhases)
                                dataWriter.Write($"{j.Name}\t");
                            dataWriter.WriteLine();

                            dataWriter.Write("Concentration\t");
                            foreach (var j in flowPhases)
                                dataWriter.Write($"{j.ConcentrationAnyType}\t");
                            dataWriter.WriteLine();

                            dataWriter.Write("Signal\t");
                            foreach (var j in flowPhases)
                                dataWriter.Write($"{j.AssosiatedFilterResults[i.Row][i.Col].AssosiationReadOut * 100:F3}\t");
                            dataWriter.WriteLine();

                            dataWriter.Write("Regen Residual\t");
                            foreach (var j in flowPhases)
                                dataWriter.Write($"{j.AssosiatedFilterResults[i.Row][i.Col].RegenerationRatio:F3}\t");
                            dataWriter.WriteLine();

                            dataWriter.Write("SNR\t");
                            foreach (var j in flowPhases)
                                dataWriter.Write($"{j.AssosiatedFilterResults[i.Row][i.Col].SNR:F3}\t");
                            dataWriter.WriteLine();

                            dataWriter.Write("Comment\t");
                            foreach (var j in flowPhases)
                                dataWriter.Write($"{j.AssosiatedFilterResults[i.Row][i.Col].Comment:F3}\t");
                            dataWriter.WriteLine();


                            dataWriter.WriteLine();
                            dataWriter.Write("Mark\tTime\t");
                            foreach (var j in flowPhases)
                                dataWriter.Write($"{j.Name}\t");
                            // The fitted columns are added only when fr is set, which gives one
                            // measured and one fitted column per phase.
                            if (fr != null)
                                foreach (var j in flowPhases)
                                    dataWriter.Write($"{j.Name}(fitted)\t");
                            dataWriter.WriteLine();

                            dataWriter.Write("\tConcentration\t");
                            foreach (var j in flowPhases)
                                dataWriter.Write($"{j.ConcentrationAnyType}\t");
                            if (fr != null)
                                foreach (var j in flowPhases)
                                    dataWriter.Write($"{j.ConcentrationAnyType}\t");
                            dataWriter.WriteLine();



                            // Only the middle element of the returned tuple, the spot's curve, is
                            // used.
                            var (_, curve, _) = dataAccessor[i, true, true, UnitMode.RU];
                            // Each phase's offset is the mean of TStart points starting at T0,
                            // e.g. T0 = 100 and TStart = 40 average points 100 to 139.
                            var offset = flowPhases.Select(s => curve.Skip(s.T0).Take(s.TStart).Average()).ToList();

                            // One row per sample index, counted from each phase's own T0, so the
                            // phases are laid side by side on a shared time axis.
                            for (int j = 0; j < maxTime; j++)
                            {
                                // The Mark column is filled from the first phase's event indices
                                // only, and stays empty on every other row.
                                if (flowPhases.Count > 0)
                                {
                                    var inj = flowPhases[0];
                                    if (j == inj.TStart)
                                        dataWriter.Write($"Injection");
                                    else if (j == inj.TPeak)
                                        dataWriter.Write($"Dissociation");
                                    else if (j == inj.TEnd)
                                        dataWriter.Write($"Regeneration");
                                    else if (j == inj.TReBase)
                                        dataWriter.Write($"Baseline");
                                }

                                // Each index is converted at 0.125 time units per sample, e.g.
                                // index 8 is written as 1.000.
                                dataWriter.Write($"\t{j * 0.125:F3}\t");
                                for (int tt2 = 0; tt2 < flowPhases.Count; tt2++)
                                {
                                    var term1 = flowPhases[tt2];
                                    // The measured value is the raw point minus its phase's
                                    // offset, times 100, e.g. 0.0153 minus 0.0100 is written as
                                    // 0.530.
                                    dataWriter.Write($"{(curve[(j + term1.T0)] - offset[tt2]) * 100:F3}\t");
                                }

                                if (fr?.PlottingData != null)
                                    for (int tt1 = 0; tt1 < flowPhases.Count; tt1++)
                                    {

                                        var term1 = flowPhases[tt1];
                                        // A fitted value is written only when the absolute index
                                        // T0 + j falls in the range from Item1 up to but not
                                        // including Item2; Item4 is indexed relative to Item1, and
                                        // outside the range the phase's cell is left empty.
                                        if (fr.PlottingData[tt1].Item1 <= (term1.T0 + j) && fr.PlottingData[tt1].Item2 > (term1.T0 + j))
                                            dataWriter.Write($"{fr.PlottingData[tt1].Item4[(term1.T0 + j) - fr.PlottingData[tt1].Item1] * 100f:F3}\t");
                                        else
                                            dataWriter.Write("\t");
                                    }

                                dataWriter.WriteLine();
                            }

                        }
                        {
                            // JPEG data is already compressed, so the entry is stored without
                            // compression.
                            using var imageStream = archive.CreateEntry(baseName + ".jpg", CompressionLevel.NoCompression).Open();
                            using var plot = new Plot();

                            // The plot is drawn from the spot, its full fit result (which may be
                            // null), this model and the exported phases.
                            DockingManagerDataModels.CompareReplicationLayoutDocument.MakePlot(plot, [(i, fr, this, flowPhases)]);
                            var imgData = plot.GetImageBytes(800, 600, ScottPlot.ImageFormat.Jpeg);
                            imageStream.Write(imgData, 0, imgData.Length);
                        }
                        // Counts one spot after both its data file and its image have been
                        // written.
                        progress.ProcessedValue++;
                    }

                    {
                        // The summary is written last, because the summary rows are gathered while
                        // the loop over spots runs.
                        using var sumStream = archive.CreateEntry("SummaryData.csv", CompressionLevel.Fastest).Open();
                        using var sumWriter = new StreamWriter(sumStream, Encoding.UTF8);

                        sumWriter.Write(sb.ToString());
                    }
                }
                catch { }
                finally
                {
                    // Runs whether the export finished or an exception ended it early, so the
                    // progress is always disposed.
                    progress.Dispose();
                }
            });
        }

        /// <summary>
        /// Starts the fit tasks and returns without waiting for them; results appear in each
        /// group's FittingResults as the tasks finish.
        /// </summary>
        public void FitCurves(bool forceFitting)
        {
            // Without sensogram curves there is nothing to fit, so no tasks are started.
            if (GetDataAccessor() == null) return;


            foreach (var phaseGp in FittedKinetics)
            {
                // A per-spot pass or fail grid from the group's screening filter; it decides which
                // spots are fitted when forceFitting is false.
                var spFilterResult = GetSpFilterResult(phaseGp);

                // The largest molar concentration in the group is the upper KD limit used for the
                // Abnormal Kinetics flag, e.g. 500 nM gives 5e-7.
                var possibleMaxKd = phaseGp.FittingPhases.Where(s => !float.IsNaN(s.Concentration)).Max(s => s.Concentration);
                var getCurve = GetCurveCacheInvoker();
                // Reference spots are skipped; every sample spot is expected to have a Molecule.
                SampleSpot[] filteredSP = [.. GetSampleSpots().Where(s => !s.Molecule!.IsReference)];
                int totalSpotCount = filteredSP.Length;
                var progress = ProgressBarManager.InitProgress("Fitting Curves");

                progress.ProcessedValue = 0;
                progress.TotalValue = filteredSP.Length;
                // With no spot to fit no task would release the progress bar.
                if (filteredSP.Length == 0) progress.Dispose();

                foreach (var i in filteredSP)
                {
                    {
                        // Each spot has its own curve variable, which is loaded inside the task
                        // and only when a fit is needed.
                        double[]? curve = null;
                        // The filter result is read before the task is queued, so the task
                        // captures a plain bool.
                        bool spFilterPassed = spFilterResult[i.Row][i.Col];
                        // The tasks run concurrently, and each one writes only its own spot's cell
                        // in the results grid.
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                SampleSpotKineticsBase curveFitResult = new();
                                // Fits when forced, when the spot passed the screen, or when the
                                // user rated it above zero; any other spot keeps an empty base
                                // result and only gets the screening metrics below.
                                if (forceFitting || spFilterPassed || i.UserMarkRating > 0)
                                {
                                    curve ??= getCurve(i);
                                    curveFitResult = CurveFittingModel.FitCurve(curve, null, phaseGp.FittingPhases, 0.125);
                                    {
                                        if (!SkipFittingValidation)
                                        {
                                            // The fit fails if any limit is broken: chi above the
                                            // square of FittingMaxErrorChi (0.1 gives 0.01), KD
                                            // above 10 to the power minus FittingMinpKD (3 gives
                                            // 0.001), RMax too large or negative when negatives
                                            // are rejected, or regeneration too high unless that
                                            // limit is NaN.
                                            if (curveFitResult.QualityRSq < FittingMinQualityR ||
                                            curveFitResult.QualityChi > FittingMaxErrorChi * FittingMaxErrorChi ||
                                            Math.Abs(curveFitResult.RMax) > FittingMaxRmax ||
                                            curveFitResult.KD > Math.Pow(10, -FittingMinpKD)
                                            || (RejectNegativeRmax && curveFitResult.RMax < 0)
                                            || (!double.IsNaN(ScreeningRegenResidual) && curveFitResult.Regeneration > ScreeningRegenResidual))
                                                curveFitResult.IsFittingSuccessful = false;
                                            else
                                                curveFitResult.IsFittingSuccessful = true;
                                        }
                                        else
                                            curveFitResult.IsFittingSuccessful = true;
                                    }
                                    // Stored as soon as the fit is done; the store after the
                                    // screening step below replaces it with the same object once
                                    // its metrics are filled in.
                                    phaseGp.FittingResults[i.Row][i.Col] = curveFitResult;
                                }

                                if (CurveFittingModel.IsKineticTitration)
                                {
                                    // For kinetic titration, the baseline comes from the first
                                    // phase's subtracted readout, and the top is the highest
                                    // baseline plus peak across the phases.
                                    var baseline = phaseGp.FittingPhases.First().AssosiatedFilterResults?[i.Row][i.Col].Subtracted.BaselineValue;
                                    var top = phaseGp.FittingPhases.Select(p => p.AssosiatedFilterResults?[i.Row][i.Col].Subtracted).Where(s=>s!=null).Select(d => d.BaselineValue + d.PeakValue).Max();
                                    var yDrop = phaseGp.FittingPhases.Last().AssosiatedFilterResults?[i.Row][i.Col].Subtracted;
                                    var endLevel = yDrop.AfterRegenValue + yDrop.BaselineValue;

                                    var divider = top - baseline.Value;

                                    var residual = endLevel - baseline.Value;

                                    curveFitResult.Signal = (float)divider;

                                    // The residual is taken relative to the signal, e.g. baseline
                                    // 0.2, top 1.2 and end level 0.3 give a signal of 1.0 and a
                                    // regeneration of 0.1; SNR and comments are not set on this
                                    // path.
                                    curveFitResult.Regeneration = (float)(residual / divider);
                                }
                                else
                                {
                                    // Signal is the largest association readout and SNR the best
                                    // SNR over all phases.
                                    curveFitResult.Signal = (float)phaseGp.FittingPhases.Max(s => s.AssosiatedFilterResults[i.Row][i.Col].AssosiationReadOut);
                                    var bestMatch = phaseGp.FittingPhases.Max(s => s.AssosiatedFilterResults[i.Row][i.Col].SNR);
                                    // For each phase the lower of the regeneration and
                                    // dissociation ratios is kept, NaN values are dropped, and the
                                    // median is taken, or NaN when none remain.
                                    var worstCase = phaseGp.FittingPhases.Select(s => Math.Min(s.AssosiatedFilterResults[i.Row][i.Col].RegenerationRatio, s.AssosiatedFilterResults[i.Row][i.Col].DissosiationRatio)).Where(s => !double.IsNaN(s));
                                    var regenResidual = worstCase.Any() ? worstCase.Median() : double.NaN;

                                    curveFitResult.Regeneration = (float)regenResidual;
                                    curveFitResult.SNR = (float)bestMatch;

                                    // Flags are added with a trailing space, so several can
                                    // combine, e.g. "Low Signal Bad Regen ".
                                    if (bestMatch < ScreeningSNR)
                                        curveFitResult.Comment += "Low Signal ";
                                    if (curveFitResult.RMax < 0 || curveFitResult.KD > possibleMaxKd)
                                        curveFitResult.Comment += "Abnormal Kinetics ";
                                    if (double.IsNaN(regenResidual) || regenResidual > ScreeningRegenResidual)
                                        curveFitResult.Comment += "Bad Regen ";
                                }
                                phaseGp.FittingResults[i.Row][i.Col] = curveFitResult;
                            }
                            catch
                            {
                                // Any exception while fitting or screening stores the shared
                                // fittingInvalid result for this spot.
                                phaseGp.FittingResults[i.Row][i.Col] = SampleSpotKineticsBase.fittingInvalid;
                            }
                            // Counted after the try and catch, so failed spots also advance the
                            // progress; the last spot of the group releases the progress bar.
                            progress.Invoke(s => { if (++s.ProcessedValue == s.TotalValue) s.Dispose(); }, true);
                        });
                    }
                }
            }
        }
    }
}
