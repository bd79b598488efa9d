/*
 * Exposes the experiment's curve fitting model name and splits its sample injections into runs of
 * one sample at distinct concentrations. It fits kinetics for the chosen spots over each run on a
 * background thread. Each run becomes a FittingResultGroup that is added to FittedKinetics before
 * fitting starts; workers then fill its FittingResults grid by spot row and column, so readers may
 * see partly filled groups. GetFittingEntries and the export commands read those groups back,
 * while the hit summary and readout export read per-phase filter results instead. PerformFitting
 * refuses to start when its progress handle is not valid, and it disposes that handle on each
 * early return and after the work.
 */
using WeltaDor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Windows.Controls;

namespace WelreDor
{
    public partial class SPRiExperimentDataModel:ObservableObject
    {
        public string CurveFittingModelName
        {
            get
            {
                // The stored name is used unless it is null or empty; with no experiment data
                // loaded or a blank name, the default binding model's name is returned instead.
                if ((experimentData?.CurveFittingModelName ?? string.Empty) == string.Empty)
                {
                    return BindingModels.AbstractBindingDataModel.Default.ModelName;
                }
                else
                {
                    return experimentData?.CurveFittingModelName;
                }
            }
            set
            {
                // Without loaded experiment data the assignment is dropped and no change
                // notifications are raised.
                if (experimentData != null)
                {
                    // Changing and changed events are raised for CurveFittingModel as well, around
                    // the store, so bindings to the model object refresh together with its name.
                    OnPropertyChanging(nameof(CurveFittingModel));
                    OnPropertyChanging(nameof(CurveFittingModelName));
                    experimentData.CurveFittingModelName = value;
                    OnPropertyChanged(nameof(CurveFittingModelName));
                    OnPropertyChanged(nameof(CurveFittingModel));
                }
            }
        }   

        // Entry for Analysis Tab..
        // (ExperimentDataModel, PhaseGroup, SpotGroup, Spot Display, Spot Kinetics)[]
        public IEnumerable<(SPRiExperimentDataModel, IEnumerable<SampleFlowPhase>, IDictionary<string,IEnumerable<(SampleSpotDisplayModel,SampleSpotKineticsBase)>>)> GetFittingEntries()
        {
            // Lazily yields one tuple per group not excluded from analysis: the group's phases
            // plus, for every spot group, each spot paired with the result at its row and column.
            // When a group has no FittingResults the paired result is null, and groups are read
            // again on each enumeration, so later fitting shows up on the next pass.
            foreach (var fittingGp in FittedKinetics)
            {
                if (fittingGp.ExcludedFromAnalysis) continue;
                if (fittingGp != null)
                {
                    // SortedDictionary orders spot groups by key; Add throws if two spot groups
                    // share a key.
                    var spotGpKeyedDictionary = new SortedDictionary<string, IEnumerable<(SampleSpotDisplayModel, SampleSpotKineticsBase)>>();
                    foreach (var spotGp in SampleSpotGroups)
                    {
                        if (spotGp == null) continue;
                        // ToList takes the pairs now rather than each time the entry is read.
                        var lst = spotGp.Select(s => (s, fittingGp.FittingResults?[s.Row][s.Col])).ToList();
                        spotGpKeyedDictionary.Add(spotGp.Key, lst);
                    }
                    yield return (this, fittingGp.FittingPhases, spotGpKeyedDictionary);
                }
            }
        }

        /// <summary>
        /// Get phase groups from experiment data or another sample flow phase collection..
        /// </summary>
        public IEnumerable<List<SampleFlowPhase>> GetPhaseGroups(IList<SampleFlowPhase> phases = null)
        {
            // Excluded phases are dropped before grouping, and the rest are sorted by start time
            // T0 so runs follow injection order.
            var lst = (phases ?? SampleFlowPhases).Where(s => s.ExcludeFromAnalysis == false).ToList();
            lst.Sort((x, y) => x.T0 - y.T0);

            // With no usable phases the sequence is empty rather than holding an empty group.
            if (lst.Count == 0) yield break;
            var nestedLst = new List<SampleFlowPhase>(){ lst[0] };
            // A phase joins the current run when it has the same name as the run's first phase and
            // a concentration not yet in the run; anything else closes the run and starts a new
            // one. Example by T0: A 1 nM, A 10 nM, A 1 nM, B 5 nM gives [A 1, A 10], [A 1], [B 5],
            // since the repeated 1 nM breaks the first run.
            for (int i = 1; i < lst.Count; i++)
            {
                if (lst[i].Name == nestedLst[0].Name && 
                    !nestedLst.Select(s => s.Concentration).Contains(lst[i].Concentration))
                {
                    nestedLst.Add(lst[i]);
                }
                else
                {
                    yield return nestedLst;
                    nestedLst = new List<SampleFlowPhase>() { lst[i] };
                }
            }

            // The last run is never closed inside the loop, so it is yielded here.
            if (nestedLst.Count > 0)
            {
                yield return nestedLst;
            }
        }


        /// <summary>
        /// AllowConcurrentExecutions lets the command start while an earlier fit still runs; the
        /// progress handle below is what turns a second start away with a faulted task.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions =true)]
        Task PerformFitting(object fittingRange, CancellationToken cancellation)
        {
            Progress progress = ProgressBarManager.InitProgress("Fitting Curves");
            if (!progress.IsValid) return Task.FromException(new InvalidOperationException("Task Occupied"));

            var dataAccessor = GetDataAccessor();
            // A non-null range marks a user-picked fit, and this flag selects which RefitPickers
            // entry decides whether a spot is skipped.
            bool forceFitting = fittingRange != null;

            List<SampleSpotDisplayModel> fittingSpots = new List<SampleSpotDisplayModel>();
            List<SampleFlowPhase> fittingPhases = new List<SampleFlowPhase>();

            // With no range, every spot the user marked valid is fitted over every phase not
            // excluded; a missing experiment leaves the lists empty and the method returns early
            // below.
            if (fittingRange == null) //fit all spots..
            {
                try
                {
                    fittingSpots.AddRange(experimentData.SampleSpots.Where(s => s.UserMarkValid));
                    fittingPhases.AddRange(experimentData.SampleFlowPhases.Where(s => !s.ExcludeFromAnalysis));
                }
                catch { }
            }
            else
            {
                // A spot group brings all phases; excluded ones are removed during grouping.
                if(fittingRange is IGrouping<string, SampleSpotDisplayModel> spotGroup)
                {
                    fittingSpots.AddRange(spotGroup);
                    fittingPhases.AddRange(experimentData.SampleFlowPhases);
                }
                else if(fittingRange is IList<DataGridCellInfo> cells)
                {
                    // For a grid selection, each cell's column header is taken as a phase (a fit
                    // group's as its phases) and each row item as a spot group, so fitting covers
                    // every spot in touched rows across every touched column, duplicates removed.
                    var concentrations = cells.SelectMany(s => (s.Column.Header as FittingResultGroup)?.FittingPhases ?? new List<SampleFlowPhase> { (SampleFlowPhase)s.Column.Header }).Distinct().ToList();
                    var spots = cells.Select(s => s.Item).Distinct().SelectMany(s => (IGrouping<string, SampleSpotDisplayModel>)s).Distinct().ToList();
                    fittingSpots.AddRange(spots);
                    fittingPhases.AddRange(concentrations);
                }
            }

            // Nothing to fit: the handle is disposed so the progress bar is free for the next
            // task.
            if (fittingPhases.Count == 0 || fittingSpots.Count == 0)
            {
                progress.Dispose();
                return Task.CompletedTask;
            }

            // Each run from GetPhaseGroups becomes its own result group, so choosing two samples
            // or a repeated concentration produces several groups fitted side by side.
            var fittingPhaseGroupTodo = GetPhaseGroups(fittingPhases).Select(s => FittingResultGroup.Create(s, dataAccessor.NRow, dataAccessor.NCol)).ToList(); //split the concentrations continuously chosed by user
            for (int i = 0; i < fittingPhaseGroupTodo.Count; i++)
            {
                // The index steps back after each RemoveAt so the element that slid into the freed
                // slot is still checked; a group left without phases is dropped the same way.
                for (int j = 0; j < fittingPhaseGroupTodo[i].FittingPhases.Count;j++)
                {
                    if (fittingPhaseGroupTodo[i].FittingPhases[j].ExcludeFromAnalysis)
                    {
                        fittingPhaseGroupTodo[i].FittingPhases.RemoveAt(j);
                        j--;
                    }
                }
                if (fittingPhaseGroupTodo[i].FittingPhases.Count == 0)
                {
                    fittingPhaseGroupTodo.RemoveAt(i);
                    i--;
                }
            }
            
            if (fittingPhaseGroupTodo.Count == 0)
            {
                progress.Dispose();
                return Task.CompletedTask;
            }

            // Groups are added to FittedKinetics here, on the calling thread, before any result
            // exists; the workers fill their FittingResults afterwards.
            foreach (FittingResultGroup? gp in fittingPhaseGroupTodo)
            {
                FittedKinetics.Add(gp);
            }

            Func<SampleSpot, double[]> getCurve = (SampleSpot s) =>
            {
                var curveReads = dataAccessor[s, true, true];
                if (curveReads.SubtractedReads != null)
                {
                    return curveReads.SubtractedReads;
                }
                else
                {
                    return null;
                }
            };

            return Task.Run(()=> {
                // The fitter is resolved once from the stored model name and shared by all worker
                // threads.
                var fitter = CurveFittingModel;

                Parallel.ForEach(fittingSpots, (spot) =>
                {
                    (var fitKineticsGroup,var forceRefit) = RefitPickers[forceFitting].Invoke(spot);
                    // RefitPickers, keyed by whether the range was user-picked, returns a sequence
                    // for the spot; when it holds anything the spot is left unfitted and does not
                    // advance the progress count.
                    if (fitKineticsGroup.Any())
                    {
                        return;
                    }
                    
                    var originalData = dataAccessor[spot, true, false].OriginalReadOuts;
                    var phaseData = fittingPhaseGroupTodo
                    .Select(gp => gp.FittingPhases)
                    .ToList();

                    // Spots with no readouts, or whose first 40 original readouts are all zero,
                    // are skipped without advancing progress.
                    if (originalData == null || !originalData.Take(40).Any(s => s != 0)) return;
                    // The spot's curve is read once and shared by its groups' fits.
                    var curve = getCurve(spot);

                    // Each group is fitted in parallel and writes only its own grid slot for this
                    // spot, so no two iterations share a target. The success flag from FitCurve is
                    // not checked; the kinetics object is stored either way.
                    Parallel.For(0, fittingPhaseGroupTodo.Count, i =>
                    {
                        var phases = phaseData[i];
                        var kinetics = fitter.FitCurve(curve, null, phases);
                        fittingPhaseGroupTodo[i].FittingResults[spot.Row][spot.Col] = kinetics;
                    });

                    // The analysis file holding the fits is saved after every spot, one save at a
                    // time, so the file on disk follows progress spot by spot.
                    lock (FittedKinetics) SaveData(FileName);
                    progress.ProcessedValue ++;
                });
                // Disposed only after all spots finish, releasing the progress bar for other
                // tasks.
                progress.Dispose();
            });
        }

        [RelayCommand]
        void ClearFitting()
        {
            // Every result group is removed only after the user answers Yes.
            if (MessageBox.Show("All fitting results will be removed, Y/N?", "Clear Fitting Results", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                FittedKinetics.Clear();
            }
            
        }

        [RelayCommand]
        public void SummerizeHitsBySpots()
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                // Spot groups are copied and sorted by key so the text lists them in a stable
                // order.
                List<SpotGroup> spotGroups = SampleSpotGroups.ToList();
                spotGroups.Sort((x, y) => String.Compare(x.Key, y.Key));
                foreach (var spgp in spotGroups)
                {
                    // Integer half of the group size; a phase is a hit for the group only when
                    // strictly more spots pass its filter. Example: 5 spots gives threshold 2, so
                    // 3 passing spots are needed; 4 spots also give 2 and need 3.
                    int threshold = spgp.Count() / 2;
                    // Spots with no filter result for a phase count as not passed; the query is
                    // lazy and is evaluated again for Count and for the loop.
                    var hitPhases = SampleFlowPhases?.Where(s => s.ExcludeFromAnalysis == false)
                        .Where(s => spgp.Where(ss => s.AssosiatedFilterResults?[ss.Row][ss.Col]?.IsFilterPassed ?? false).Count() > threshold);
                    if (hitPhases != null && hitPhases.Count() > 0)
                    {
                        // Each line reads key, colon, then phase names each followed by a comma;
                        // groups without hits are left out.
                        builder.Append(spgp.Key);
                        builder.Append(": ");
                        foreach (var phase in hitPhases)
                        {
                            builder.Append(phase.Name + ",");
                        }
                        builder.AppendLine();
                    }
                }
                Clipboard.SetText(builder.ToString());
                MessageBox.Show("Data Copied to Clipboard");
            }
            catch { MessageBox.Show("ExportError"); }
        }

        [RelayCommand]
        void ExportValReads()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog()
            {
                Filter = "*.csv|*.csv",
                OverwritePrompt = true,
            };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The dialog already asked before overwriting, so an existing file is removed
                    // and written fresh.
                    if (File.Exists(dlg.FileName))
                    {
                        File.Delete(dlg.FileName);
                    }

                    using (System.IO.StreamWriter exportStream = new System.IO.StreamWriter(dlg.FileName))
                    {
                        // With no phases the writer is still disposed and the new file stays
                        // empty.
                        if (SampleFlowPhases == null) return;
                        // Header rows: four leading cells for Name, Row, Col and Plate, then three
                        // cells per phase, so each phase name sits above its Original column and
                        // its concentration above Background.
                        exportStream.Write(",,,");
                        foreach (var flowPhase in SampleFlowPhases)
                        {
                            exportStream.Write($",{flowPhase.Name},{flowPhase.ConcentrationAnyType},");
                        }
                        exportStream.WriteLine();
                        exportStream.Write($"Name,Row,Col,Plate");
                        foreach (var _ in SampleFlowPhases)
                        {
                            exportStream.Write($",Original,Background,Subtracted");
                        }
                        foreach (var spotGroup in SampleSpotGroups)
                        {
                            foreach (var spot in spotGroup)
                            {
                                // Each spot row starts with a line break, so the header needs no
                                // newline of its own and the file ends without one.
                                exportStream.WriteLine();
                                exportStream.Write(spot.Name);
                                exportStream.Write(',');
                                exportStream.Write(spot.Row);
                                exportStream.Write(',');
                                exportStream.Write(spot.Col);
                                exportStream.Write(',');
                                exportStream.Write(spot.PlatePosition);
                                foreach (var flowPhase in SampleFlowPhases)
                                {
                                    var ret = flowPhase.AssosiatedFilterResults?[spot.Row]?[spot.Col];
                                    // A phase without a filter result for this spot gets three
                                    // empty cells, keeping later phases aligned.
                                    if(ret == null)
                                    {
                                        exportStream.Write(",,,");
                                    }
                                    else
                                    {
                                        exportStream.Write(',');
                                        // Original, satellite and subtracted readouts are written
                                        // with four fixed decimals.
                                        exportStream.Write(ret.AssosiationOriginalReadOut.ToString("F4", CultureInfo.InvariantCulture));
                                        exportStream.Write(',');
                                        exportStream.Write(ret.AssosiationSatelliteReadOut.ToString("F4", CultureInfo.InvariantCulture));
                                        exportStream.Write(',');
                                        exportStream.Write(ret.AssosiationReadOut.ToString("F4", CultureInfo.InvariantCulture));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
        }


        [RelayCommand]
        void ExportSubmissionData()
        {
            try
            {
                // Only one result group may be active: more than one aborts with a message, and
                // none leaves expKin null so the archive holds just the readme.
                var submissions = FittedKinetics.Where(s => !s.ExcludedFromAnalysis);
                if(submissions.Count() > 1)
                {
                    MessageBox.Show("Multiple kinetics available. Please exclude unused Samples.");
                    return;
                }
                var expKin = submissions.FirstOrDefault();

                var dlg = new Microsoft.Win32.SaveFileDialog()
                {
                    Filter = "*.export.zip|*.export.zip",
                    InitialDirectory = FileName,
                    FileName="Data.export.zip",
                    OverwritePrompt = true,
                };
                if (dlg.ShowDialog() == true)
                {
                    if (File.Exists(dlg.FileName))
                    {
                        File.Delete(dlg.FileName);
                    }

                    var progress = ProgressBarManager.InitProgress("Exporting Data");
                    var sps = GetSampleSpots();
                    // Total is the spot count; every spot advances progress, whether or not it had
                    // a result to write.
                    progress.TotalValue = sps.Count();
                    Task.Run(() =>
                    {
                        // Each entry is first buffered in a memory stream and then copied into the
                        // archive in one piece.
                        using (var fileArchive = ZipFile.Open(dlg.FileName, ZipArchiveMode.Create))
                        {
                            using (Stream rdmeStream = new MemoryStream())
                            {
                                // leaveOpen keeps the memory stream alive when the writer is
                                // disposed, which flushes the text; the stream is then rewound
                                // before copying.
                                using (StreamWriter swWriter = new StreamWriter(rdmeStream, leaveOpen: true))
                                {
                                    swWriter.WriteLine("FT imaging data files...");
                                    swWriter.WriteLine("");
                                    swWriter.WriteLine("'KDDetails'.");
                                    swWriter.WriteLine("'half_life' is disassociation half-lifetime in hour and 'half_life_error_band_halfwidth' is e in 1/2.e.");
                                    swWriter.WriteLine("");
                                    swWriter.WriteLine("Files starting with [Spot_row_column] format contains all kinetics details of that spot.");
                                    swWriter.WriteLine("'e' is standard errors for k_on, k_off and K_D in 1/2.e.");
                                }
                                ZipArchiveEntry readmeEntry = fileArchive.CreateEntry("RDME.txt");
                                using (Stream stream = readmeEntry.Open())
                                {
                                    rdmeStream.Seek(0, SeekOrigin.Begin);
                                    rdmeStream.CopyTo(stream);
                                }
                            }
                
                            foreach (var spot in sps)
                            {
                                var ret = expKin?.FittingResults?[spot.Row][spot.Col];
                                // Only successful fits get a file; failed or missing results are
                                // skipped.
                                if (ret != null && ret.IsFittingSuccessful)
                                {
                                    // Entry names use the zero-based row and column, while
                                    // ExportKinetics prints them plus one.
                                    string kineticsExportCsv = $"{spot.Row}_{spot.Col}.csv";

                                    using (Stream gzipStream = new MemoryStream())
                                    {
                                        using (StreamWriter swWrite1 = new StreamWriter(gzipStream, leaveOpen: true))
                                        {
                                            swWrite1.WriteLine($"Spot Name,{spot.Name},Row,{spot.Row},Column,{spot.Col}");
                                            swWrite1.WriteLine($"signal,{ret.Signal}");
                                            swWrite1.WriteLine($"background_noise,{ret.Signal / ret.SNR}");
                                            // Signal and background lines come first, then the
                                            // result writes its own details using the experiment
                                            // data.
                                            ret.ExportToStream(swWrite1, this.experimentData);
                                        }
                                        var gzipEntry = fileArchive.CreateEntry(kineticsExportCsv);
                                        using (Stream stream = gzipEntry.Open())
                                        {
                                            gzipStream.Seek(0, SeekOrigin.Begin);
                                            gzipStream.CopyTo(stream);
                                        }
                                    }
                                }
                                progress.ProcessedValue++;
                            }

                        }

                        progress.Dispose();
                    });
                }
            }
            catch
            {
 
            }   
            
        }

        [RelayCommand]
        void ExportKinetics()
        {
            try
            {
                // The suggested name is the experiment file name without its last 13 characters; a
                // shorter name or a null FileName throws and shows the Error message.
                FileInfo fileFull = new FileInfo(FileName);
                var dlg = new Microsoft.Win32.SaveFileDialog()
                {
                    Filter = "*.csv|*.csv",
                    InitialDirectory = (fileFull.Directory?.FullName ?? ""),
                    FileName = fileFull.Name.Substring(0, fileFull.Name.Length - 13)
                };
                if (dlg.ShowDialog() != true) return;


                if (File.Exists(dlg.FileName))
                {
                    File.Delete(dlg.FileName);
                }
                using (StreamWriter swWrite = new StreamWriter(dlg.FileName))
                {
                    
                    // One block per result group, excluded ones included: name, model, the group's
                    // concentrations, then a row per spot.
                    foreach (var exp in FittedKinetics)
                    {
                        swWrite.WriteLine($"Name:,{exp.Key}");
                        swWrite.WriteLine($"Model:,{exp.FittingModelName}");
                        swWrite.Write($"Concentrations:");
                        foreach(var phase in exp.FittingPhases) 
                        {
                            swWrite.Write($",{phase.ConcentrationAnyType}");
                        }
                        swWrite.WriteLine();
                        swWrite.WriteLine($"Name,Row,Column,Signal,Valid,KD,Kon,Koff");
                        foreach (var spot in GetSampleSpots())
                        {
                            var fittingResult = exp.FittingResults?[spot.Row][spot.Col];
                            // Only SampleSpotKinetics results carry KD and rate constants; any
                            // other result type, or none, prints nan for those three.
                            var fittingCorrectResult = fittingResult as SampleSpotKinetics;

                            // Row and column are written one-based.
                            var lineContent = $"{spot.Name},{spot.RowPlusOne},{spot.ColPlusOne}";
                            if(fittingResult != null)
                            {
                                lineContent += $",{fittingResult.Signal},{fittingResult.IsFittingSuccessful}";
                            }
                            else
                            {
                                lineContent += $",nan,Invalid,";
                            }
                            if (fittingCorrectResult != null)
                            {
                                lineContent += $",{fittingCorrectResult.KD},{fittingCorrectResult.KOn1},{fittingCorrectResult.KOff1}";
                            }
                            else
                            {
                                lineContent += ",nan,nan,nan";
                            }
                            swWrite.WriteLine(lineContent);
                        }
                    }
                }

            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        [RelayCommand]
        void SignalScatterPlot()
        {
        }

        [RelayCommand]
        public Task ExportRawData(object urlobj)
        {
            string url;
            try
            {
                // A string argument is used as the target path; null, empty or non-string input
                // opens a dialog, and cancelling returns a completed task.
                url = urlobj as string;
                if (url == null || url == string.Empty)
                {
                    var dlg = new SaveFileDialog()
                    {
                        Filter = "*.txt|*.txt",
                    };
                    if (dlg.ShowDialog() == true)
                    {
                        url = dlg.FileName;
                    }
                    else
                    {
                        return Task.CompletedTask;
                    }
                }

                // The .txt ending is stripped and added back on write, so paths with or without it
                // name the same file.
                if (url.EndsWith(".txt",StringComparison.OrdinalIgnoreCase))
                {
                    url = url.Substring(0, url.Length - 4);
                }

                return Task.Run(()=>
                {
                    try
                    {
                        // Writing runs on a worker: the header lists each phase's timing markers
                        // with its concentration in E2 notation, then each spot gets three
                        // tab-separated lines.
                        var spots = GetSampleSpots().ToList();
                        using (StreamWriter swWriter = new StreamWriter(url + ".txt", false, Encoding.UTF8))
                        {
                            swWriter.WriteLine("----------Experiment Data----------");
                            swWriter.WriteLine("Acquistion Framerate: 8FPS");
                            swWriter.WriteLine("----------Samples----------");
                            swWriter.WriteLine("Name\tConcentration\tT0\tT1\tT2\tTPeak\tT3\tT4\tTEnd");
                            foreach (var phase in SampleFlowPhases)
                            {
                                swWriter.WriteLine($"{phase.Name}\t{phase.Concentration:E2}\t{phase.T0}\t{phase.T1}\t{phase.T2}\t{phase.TPeak}\t{phase.T3}\t{phase.T4}\t{phase.TEnd}");
                            }
                            swWriter.WriteLine("----------Spots----------");
                            foreach (var spot in spots)
                            {
                                // Spots without data, or any spot when no experiment data or
                                // accessor is loaded, are skipped.
                                var dataGet = experimentData?.DataAccessor?[spot, true, true, UnitMode.RawData];
                                if (dataGet.HasValue)
                                {
                                    // Each line repeats the name and one-based row and column,
                                    // then a label and the readouts to three decimals, each
                                    // followed by a tab.
                                    swWriter.Write(spot.Name + "\tRow:" + spot.RowPlusOne.ToString() + "\tCol:" + spot.ColPlusOne.ToString() + '\t');
                                    swWriter.Write("Original\t");
                                    for (int i = 0; i < dataGet.Value.OriginalReadOuts.Length; i++)
                                    {
                                        swWriter.Write(dataGet.Value.OriginalReadOuts[i].ToString("F3") + '\t');
                                    }
                                    swWriter.Write('\n');
                                    swWriter.Write(spot.Name + "\tRow:" + spot.RowPlusOne.ToString() + "\tCol:" + spot.ColPlusOne.ToString() + '\t');
                                    swWriter.Write("Satellite\t");
                                    for (int i = 0; i < dataGet.Value.BackgroundReadOuts.Length; i++)
                                    {
                                        swWriter.Write(dataGet.Value.BackgroundReadOuts[i].ToString("F3") + '\t');
                                    }
                                    swWriter.Write('\n');
                                    swWriter.Write(spot.Name + "\tRow:" + spot.RowPlusOne.ToString() + "\tCol:" + spot.ColPlusOne.ToString() + '\t');
                                    swWriter.Write("Subtracted\t");
                                    for (int i = 0; i < dataGet.Value.SubtractedReads.Length; i++)
                                    {
                                        swWriter.Write(dataGet.Value.SubtractedReads[i].ToString("F3") + '\t');
                                    }
                                    swWriter.Write('\n');
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Failures while writing show a message from the worker, and the returned
                        // task still completes normally.
                        MessageBox.Show("Export Error");
                    }
                });
            }
            catch(Exception)
            {
                MessageBox.Show("Export Error");
                return Task.CompletedTask;
            }
        }
    }
}
