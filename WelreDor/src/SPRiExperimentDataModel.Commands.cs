using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NumSharp;
using OpenTK;
using WeltaDor;
using WeltaDor.Kinetics.Mathematics;
using WeltaDor.Toolbox;
using ScottPlot;
using ScottPlot.Drawing.Colormaps;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using MathNet.Numerics.LinearAlgebra.Double;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Windows.Threading;
using System.ComponentModel.Design;
using System.Security.Cryptography.X509Certificates;
using Path = System.IO.Path;
using System.Diagnostics.CodeAnalysis;

namespace WelreDor
{
    public partial class SPRiExperimentDataModel : ObservableObject
    {
        /*
         * Command associated with data.
         */

        #region Import data from CSV

        /// <summary>
        /// Command for drug information csv import
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ImportDrugsCsv()
        {
            // RefreshLastResult must succeed before any file is opened. On failure the command
            // ends with no dialog and no change. It is called again at the end to push the updated
            // spot info to the view.
            if (RefreshLastResult() == false)
            {
                return;
            }

            // The path is read from FileIO only after LoadFile, so the logged path is the one the
            // load just selected.
            var df = FileIO.LoadFile();

            // Get file path.
            var path = FileIO.GetPath();
            this.AddStatusLog($"Try to load Drug info from {path}");

            // A null load result means nothing was read. The command logs and leaves every spot
            // unchanged.
            if (df == null)
            {
                this.AddStatusLog($"Nothing was found in {path}");
                return;
            }

            using (ProgressBarManager.Progress("Updating drug info"))
            {
                // The spots here are keyed by strings of the form "Sample ID n". That key is built
                // below from the first column of the imported table.
                var spots = LastResultViewModel.Spots;
                // The columns are taken in the order of Data.Values, and the first one holds the
                // sample number. The row count comes from the length of the first column, so every
                // column is indexed with the same row numbers.
                var dict = df.DataFrame.Data.Values.ToList();
                foreach (var row in Enumerable.Range(0, df.DataFrame.Data.Values.First().Length))
                {
                    // spotID key -> list of field info.
                    var spotID = $"Sample ID {dict[0][row]}";
                    if (spots.TryGetValue(spotID, out var spot) == false)
                    {
                        continue;
                    }

                    // Pairs each header after the first with its column by position. This relies
                    // on Keys and Values enumerating in the same order. An existing SampleInfo
                    // entry is overwritten, and when two rows share an ID the later row wins.
                    foreach (var (keyName, key) in Enumerable.Zip(df.DataFrame.Keys.Skip(1), dict.Skip(1)))
                    {
                        var value = key[row];
                        spot.SampleInfo[keyName] = value;
                    }
                }
            }

            // Update view
            RefreshLastResult();
        }

        /// <summary>
        /// Command for import receipt information from csv fire.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ImportPlatesCsv()
        {
            // Same guard as the drug import: with no current result to update, the command stops
            // before asking for a file.
            if (RefreshLastResult() == false)
            {
                return;
            }
            // A null load is logged, and the command stops before any plate is built.
            var df = FileIO.LoadFile();
            if (df == null)
            {
                this.AddStatusLog("Nothing was imported.");
                return;
            }

            // Get file name.
            var path = FileIO.GetPath();
            this.AddStatusLog($"Try to load plate info from {path}");

            // Get dictionary of ID -> SPRi_Plate.
            var plateData = new Dictionary<int, SPRiPlate>();
            // Builds one SPRiPlate per row and indexes it by plate.ID. When two rows have the same
            // ID the later row replaces the earlier one.
            foreach (var row in Enumerable.Range(0, df.DataFrame.Data.Values.First().Length))
            {
                var plate = new SPRiPlate(df.DataFrame, row);
                plateData[plate.ID] = plate;
            }
            var spots = LastResultViewModel.ExperimentRound.IterateSpots();
            using (ProgressBarManager.Progress("Updating plate info"))
            {
                // count is incremented before the skip checks, so it counts every spot visited,
                // matched or not. The progress figure below is based on this count.
                int count = 0;
                foreach (var spot in spots)
                {
                    count++;
                    int sampleID;
                    // Only annotations that begin with "Sample ID" and end in an integer take
                    // part. Example: "Sample ID 17" becomes " 17" after the prefix is cut, then
                    // "17" after TrimStart, and parses to 17. A missing, null or non-numeric value
                    // skips the spot.
                    if (spot.Annotation.TryGetValue("Sample ID", out string? sampleIDValue) == false || sampleIDValue == null)
                    {
                        continue;
                    }
                    if (sampleIDValue.StartsWith("Sample ID") == false)
                    {
                        continue;
                    }
                    var parsed = int.TryParse(sampleIDValue.Substring("Sample ID".Length).TrimStart(), out sampleID);
                    if (parsed == false)
                    {
                        continue;
                    }
                    // A spot whose sample number has no plate row keeps its previous annotations
                    // unchanged.
                    if (plateData.TryGetValue(sampleID, out var plate) == false)
                    {
                        // if no such plge, then next trial.
                        continue;
                    }

                    // Plate values are written into the annotation dictionary as strings through
                    // ToString, which uses the current culture's number format, and any earlier
                    // values under these keys are replaced.
                    var annotation = spot.Annotation;
                    annotation["Drug_Concentration"] = plate.Concentration.ToString();
                    annotation["Drug_Concentration [uM]"] = plate.ConcentrationInUM.ToString();
                    annotation["pKa"] = plate.pKa.ToString();
                    annotation["pKa_Error"] = plate.pKaError.ToString();
                    annotation["pKa_Tier"] = plate.pKaTier.ToString();
                    annotation["Drug_FCcor"] = plate.FCcor.ToString();
                    annotation["ZippedSampleID_1_AverageOfARow"] = plate.Barcode;
                    annotation["Drug_ChemicalID"] = plate.ChemicalID;

                    // Also update Sample Box and CompoundConcentration on annotations.
                    spot.SampleBoxID = plate.SampleBoxID;
                    // The typed properties are set next to the string annotations, so code that
                    // reads SampleBoxID or CompoundConcentration directly sees the same plate
                    // values.
                    spot.CompoundConcentration = plate.ConcentrationInUM;
                    // Posts a progress update every 1000 spots without blocking. The value is 100
                    // * count / 128 / 768: at count 49152 that is 100 * 49152 / 98304 = 50. The
                    // lambda captures count itself, so it shows whatever count holds when the
                    // dispatcher runs it.
                    if (count % 1000 == 0)
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => { ProgressPercentage = 100.0 * count / 128 / 768; }));
                    }
                }
            }
        }
        #endregion

        #region Spot to sample name issue.
        /// <summary>
        /// Command for moving spot name to sample name.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        public void NameMove(string strategy) { 
            // The strategy string comes from the command parameter and picks one of five renaming
            // routines. An unknown or null string reaches default and changes nothing.
            switch (strategy)
            {
                // 0
                case "ExperimentConditionBased":
                    NameMoveByExperimentCondition();
                    break;
                // 1
                case "ExperimentConditionBasedWithBackgroundRemoval":
                    NameMoveByExperimentConditionWithBackgroundRemoval();
                    break;
                // 2
                case "ExperimentConditionBasedWithEdgesOnlyRecalibration":
                    NameMoveByExperimentConditionWithEdgesOnlyRecalibration();
                    break;
                // 3
                case "SpotPositionBased":
                    NameMoveBySpotPosition();
                    break;
                // 4
                case "CompoundIDBased":
                    NameMoveByCompoundID();
                    break;
                // others
                default:
                    break;
            }
        }
        #endregion
        #region Glycerol regression.

        /// <summary>
        /// Command for Compute refractive index unit using Glycerol regression.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ComputeRIUofGlycerol()
        {
            // Cancelling the selection stops the command. On success, FileIO.Paths holds the
            // chosen files for the loop below.
            if (FileIO.SelectMultipleExcelFiles("Select calibration Excel to create independent calibration curve.") == false)
            {
                return;
            }

            this.AddStatusLog($"Number of reference files: {FileIO.Paths.Length}");
            // Each file goes through RunSpotValueView, and a null result is skipped. The list of
            // frames can therefore be shorter than Paths, and only the frames that loaded are
            // added to MixedExperimentRound.
            using (ProgressBarManager.Progress("Refractive"))
            {

                var dfs = new List<SPRiDataFrameWrapper>();
                foreach (var index in Enumerable.Range(0, FileIO.Paths.Length))
                {
                    var path = RunMacro.RunSpotValueView(FileIO.Paths[index]);
                    if (path != null)
                    {
                        dfs.Add(FileIO.LoadAsDataFrame(path));
                    }
                }

                // Add them in this timing.
                MixedExperimentRound.Add(dfs, ExperimentName);
            }
            // Set from the count after the add, so it turns true once any reference frame exists,
            // even when this run added none.
            AreGlycerolReferencesPresent = MixedExperimentRound.Count > 0;


            // Following action will be done only at a first timing.
            if (IsGlycerolLoaded)
            {
                // After a calibration is loaded, further runs of this command only add reference
                // frames and leave the curve as it is.
                return;
            }

            // The curve is first built from the loaded references, and then the external text-file
            // import is offered. If a file is chosen there, its calibrator replaces the one just
            // built.
            GlycerolCalibration(); ImportExternalGlycerolCalibration();
        }

        /// <summary>
        /// Command for independent glycerol regression curve.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand(AllowConcurrentExecutions = true)]
        async Task IndependentGlycerolCalibration(CancellationToken token)
        {
            // Returns at once when a curve exists, so running this command again cannot replace a
            // calibration already in place.
            if (IsGlycerolLoaded == true)
            {
                AddStatusLog("Skipped because calibration curve is already created.");
                return;
            }

            // With references already present, no dialog opens and the count logged below comes
            // from the last selection still held in FileIO.Paths.
            if (AreGlycerolReferencesPresent != true)
            {
                if (FileIO.SelectMultipleExcelFiles("Select reference Excel to compute refractive index unit.") == false)
                {
                    return;
                }
            }

            this.AddStatusLog($"Number of Calibration files: {FileIO.Paths.Length}");
            // Refreshes the macro-exported paths before GlycerolCalibration trims the mixture
            // list. The method contains no await, so all of this runs synchronously on the calling
            // thread.
            MixedExperimentRound.SelectSpotValueViewExportedMacro(false);
            this.AddStatusLog($"Number of Result paths: {MixedExperimentRound.SpotValueViewPaths.Count}");
            GlycerolCalibration();
        }

        /// <summary>
        /// Command for importing tab separated file to compose calibration curve.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ImportExternalGlycerolCalibration()
        {
            // Accepts only a single .txt file. Cancelling leaves the calibration flag and
            // coefficients untouched.
            if (FileIO.SelectSingleFile("Please select a txt containing values for external glycerol calibration curve.", "Glycerol Calibration Values (*.txt)|*.txt") == false)
            {
                return;
            }

            // Reads the whole file into memory. Each line is expected to hold one number.
            var data = File.ReadAllLines(FileIO.Paths[0]);
            
            List<ConcentrationResponsePair> pairs = new();
            // Not like csv, values in text file are assumed to be string. So we use tryparse to each line and keep the parsability to IsGlycerolLoaded variable.
            IsGlycerolLoaded = true;
            // First loop is for locating values.
            foreach (var line in data)
            {
                double value, concentration;
                // A line that fails to parse, or a missing CalibrationSolids, sets the flag false
                // but the loop goes on. The flag stays true only if every line parses and
                // CalibrationSolids has a value. An empty file leaves the flag true with no pairs.
                var success = double.TryParse(line, out value);
                if (success == false || CalibrationSolids.HasValue == false)
                {
                    IsGlycerolLoaded = false;
                    continue;
                }
                // The parsed number is used both as the response and, through
                // GlycerolMolarConcentration, as the source of the concentration, so each pair is
                // derived from a single value per line.
                concentration = value.GlycerolMolarConcentration() * 10; // g/dL
                pairs.Add(new ConcentrationResponsePair(concentration,value));
            }

            // The calibrator is built even when some lines failed. When CalibrationSolids is null
            // it falls back to 0.1.
            MixedExperimentRound = new GlycerolCalibrator(pairs, CalibrationSolids ?? 0.1);
            
            // Publishes the new coefficients, which notifies CalibrationParamsStr, and marks the
            // curve as first order.
            CalibrationParams = MixedExperimentRound.Coefficients;
            CalibrationPolynomialOrder = 1;
            // ToArray snapshots the matching keys before their values are rewritten, so the loop
            // never enumerates the collection it changes. Every "Refractive Index (RIU):" label
            // becomes the Linear label.
            foreach (var finder in LabelMapping.Keys.Where(key => key.StartsWith("Refractive Index (RIU):")).ToArray())
            {
                LabelMapping[finder] = "Refractive Index (RIU): Linear";
            }
            // Replots so that the responses already on screen are redrawn with the new
            // calibration.
            LastResultViewModel.ReplotResponse();
            return;
        }



        /// <summary>
        /// Command for updating glycerol calibration curve - If we reload new experiment rounds, then we will need to execute this command.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void GlycerolCalibration()
        {
            // Skips the rebuild when a curve is already loaded. Nothing here clears the flag, so
            // reloading references does not rebuild an existing curve.
            if (IsGlycerolLoaded)
            {
                return;
            }
            // The current polynomial order is passed to TrimMixtureList. At its initial value of
            // -1 that is the value TrimMixtureList receives.
            var pairs = MixedExperimentRound.TrimMixtureList(CalibrationPolynomialOrder);
            // Needs at least three pairs. With two or fewer, the flag stays false and the failure
            // message below is logged.
            if (pairs.Count > 2)
            {
                MixedExperimentRound = new GlycerolCalibrator(pairs, CalibrationSolids ?? 0.1);
                CalibrationParams = MixedExperimentRound.Coefficients;
                // The flag is set before the labels are rewritten, so a later call returns early
                // even if the replot below throws.
                IsGlycerolLoaded = true; foreach (var finder in LabelMapping.Keys.Where(key => key.StartsWith("Refractive Index (RIU):")).ToArray())
                {
                    LabelMapping[finder] = "Refractive Index (RIU): Linear";
                }
                LastResultViewModel.ReplotResponse();
            }
            // Reached on both paths. It logs only when this call ended without a curve.
            if (IsGlycerolLoaded == false)
            {
                this.AddStatusLog($"Calibration curve creation was failed.");
            }
        }
        #endregion

        #region Reference signal for drift.

        /// <summary>
        /// Command for visualizing priorly imported drift references on spot graph.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        public void SeekDriftReferences()
        {
            // Uses the default Excel multi-select dialog. Cancelling ends the command with
            // DriftCollection unchanged.
            if (FileIO.SelectMultipleExcelFiles() == false)
            {
                return;
            }

            this.AddStatusLog($"Number of drift reference data files has {FileIO.Paths.Length} items");

            using (ProgressBarManager.Progress("Loading drift reference"))
            {
                // All chosen files go to one macro run, which returns a single output path or
                // null. A null result adds nothing, and the HasReference check below decides
                // whether the view changes.
                var path = RunMacro.RunSpotBilayerChange(FileIO.Paths);

                if (path != null)
                {
                    var df = FileIO.LoadAsDataFrame(path);
                    this.AddStatusLog($"Input path is {path}");
                    // The created view is transformed twice for display, but only the loaded frame
                    // is kept, in DriftCollection.
                    var driftView = DriftView.Create(df);
                    driftView.TransformForApp();
                    driftView.TransformDiffCenteringForApp();
                    DriftCollection.Add(df);
                }
            }

            // Switching to the drift report and replotting happens only when the collection
            // reports a reference, so an empty load leaves the current view as it is.
            if (DriftCollection.HasReference)
            {
                LastResultViewModel.HasDriftReference = true;
                ReportView = "DriftDetail";
                LastResultViewModel.Replot();
                AddStatusLog($"Loaded drift reference signals. Number of paths: {FileIO.Paths.Length}");
            }
        }

        /// <summary>
        /// Command for visualizing priorly imported drift references on spot graph - check if already imported.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        public void ShowDriftReferences()
        {
            // Needs experiment data loaded through the value-view macro first. Without it the user
            // is told to seek references by hand.
            if (LastResultViewModel.ExperimentRound.NumSpotValueViewMacroPath == 0)
            {
                AddStatusLog($"Reference hit data points are not loaded.");
                AddStatusLog($"Please seek references by yourself.");
                return;
            }

            // Turns the flag on and switches to the drift report only when it was off. When it is
            // already on, the command only logs.
            if (LastResultViewModel.HasDriftReference == false)
            {
                LastResultViewModel.HasDriftReference = true;
                ReportView = "DriftDetail";
                LastResultViewModel.Replot();
                AddStatusLog($"Drift reference points are hit again.");
                return;
            }

            AddStatusLog($"You need not to call this.");
        }

        /// <summary>
        /// Command for selecting SpotValueViewExportedMarcos.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void FitDriftReferences()
        {
            // checking if normal experimental data are imported or not.
            if (LastResultViewModel.ExperimentRound.NumSpotValueViewMacroPath == 0)
            {
                // Fitting needs both the experiment data and the drift references. Each missing
                // part is reported with the same message and ends the command.
                AddStatusLog($"Reference hit lines are not loaded.");
                return;
            }

            // checking if drift reference hit lines imported or not.
            if (LastResultViewModel.HasDriftReference == false)
            {
                AddStatusLog($"Reference hit lines are not loaded.");
                return;
            }

            // Try to load annotation to the reference hit lines.
            int numAreas;
            List<string> areaOfInterests;
            int finalNumSpots;
            // RcdAnnotations must run before Annotations and GetNumSpots are read, because the
            // counts taken here come from that call.
            using (ProgressBarManager.Progress("Loading drift reference"))
            {
                DriftCollection.RcdAnnotations();
                numAreas = DriftCollection.Annotations.Count;
                areaOfInterests = DriftCollection.Annotations;
                finalNumSpots = DriftCollection.GetNumSpots();
            }

            // at least one area selection must be applied.
            string experimentName = ExperimentName;
            // An experiment named "MultiAchievExp" ends the command before any drift is computed.
            if (experimentName == "MultiAchievExp")
            {
                AddStatusLog($"No reference spot lines are found");
                return;
            }


            // Didn't confirm all spot lines found in experiment are used as references.
            // Just going on.
            AddStatusLog($"Number of selection area is {numAreas}. {string.Join(",", areaOfInterests)}");
            AddStatusLog($"Including all spots, total spots descibed in experiments are {finalNumSpots}");

            // The work runs on a pool thread, and Wait blocks this command until it completes, so
            // "Ended." is logged only after all drift processing.
            Task.Run(() =>
            {
                using (ProgressBarManager.Progress())
                {
                    // numAreas is overwritten with the count returned by ProcessDriftReferences.
                    // The zero check below tests that returned count, not the annotation count
                    // logged above.
                    numAreas = LastResultViewModel.ExperimentRound.ProcessDriftReferences(areaOfInterests);

                    // with experiments with spotTimelineNames and (stage X and stage Y)
                    int numValids = DriftCollection.CalcDrift(LastResultViewModel.ExperimentRound);
                    // Example: 1000 spots described and 940 valid after CalcDrift gives 60
                    // reported as removed.
                    int numInValids = finalNumSpots - numValids;
                    AddStatusLog($"Removed {numInValids} spots with timeline in the experiment");
                    AddStatusLog($"Number of spots will be analyzed is {numValids}");

                    // With no valid spots the worker returns before the flag is set, so
                    // HasDriftReference keeps its prior value.
                    if (numValids == 0)
                    {
                        return;
                    }

                    if (numAreas == 0)
                    {
                        // When no areas are processed, baseline repair hints come from every main
                        // plot series except the first, limited to the RepairTimeHintStart to
                        // RepairTimeHintEnd window.
                        LastResultViewModel.ExperimentRound.HintBaseLineRepairs(LastResultViewModel.MainPlot.Model.Series.Skip(1), RepairTimeHintStart, RepairTimeHintEnd);
                    }

                    // HasDriftReference is bound to the UI, so it is posted to the dispatcher from
                    // this pool thread.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => LastResultViewModel.HasDriftReference = true));
                }
            }).Wait();
            AddStatusLog("Ended.");
        }

        /// <summary>
        /// Command for perform per Spot drift reference searching to new data. - If individual sensor readings have local drift (i.e. single digit nm)
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void PerSpotDriftReferenceLocal()
        {
            // Local and global searches share PerSpotDriftReference. Only the ReferenceType passed
            // in differs.
            PerSpotDriftReference(ReferenceType.LocalReference);
        }

        /// <summary>
        /// Command for perform per Spot drift reference searching to new data. - If individual sensor readings have global drift (i.e. tens of nm to hundred nm)
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void PerSpotDriftReferenceGlobal()
        {
            PerSpotDriftReference(ReferenceType.GlobalReference);
        }

        /// <summary>
        /// Command for check if there is significant drift at a correspond time point - during the baseline running phase.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        
        private void CheckBaselineDrift(object timePointObj)
        {
            // The parameter is formatted and parsed as an integer. A null or non-numeric value
            // sends the call to CheckBackgroundConsistency instead of a drift check.
            if (int.TryParse($"{timePointObj}", out int timePoint) == false)
            {
                CheckBackgroundConsistency();
                return;
            }

            bool forWholeExperiment;
            // Spots are handed to the cross-correlation in clusters of 40.
            var step = 40;

            // Zero means the whole experiment. Inside each cluster callback, timePoint is then
            // replaced by int.MinValue before it is passed to the correlation.
            if (timePoint == 0)
            {
                forWholeExperiment = true;
            }
            else
            {
                forWholeExperiment = false;
            }

            int done = 0;
            // Clears every spot's DriftCheckerY before recomputing, so results from an earlier
            // check do not mix with the new ones.
            Array.ForEach(LastResultViewModel.ExperimentRound.IterateSpots().ToArray(), spot => spot.Satellite.DriftCheckerY = null);
            Application.Current.Dispatcher.BeginInvoke(new Action(() => ProgressPercentage = 0.0));
            AddStatusLog("Begin estimating drift");
            // The drift-ready data for every spot is built once and passed to each cluster, so
            // every cluster correlates against the full set.
            var readyImages = LastResultViewModel.ExperimentRound.IterateSpots().Select(item => item.ReadyForAnalyzeDrift()).ToArray();
            SpotExtensions.DoClusterwise(LastResultViewModel.ExperimentRound.IterateSpots().Select(spot => spot.ReadyForAnalyzeDrift()), step, (zslice) =>
            {
                if (forWholeExperiment)
                {
                    timePoint = int.MinValue;
                }
                var result = SpotExtensions.ComputeDriftWithCrossCorrelation(zslice, readyImages, timePoint);
                AddStatusLog($"ExperimentCorrelationsFinished (n={zslice.Length}) [timepoint={timePoint}] : {result}");

                // Interlocked.Add keeps the shared total correct if cluster callbacks run
                // concurrently. Example: 80 spots done of 400 posts 100 * 80 / 400 = 20 percent.
                var _done = Interlocked.Add(ref done, zslice.Length);
                Application.Current.Dispatcher.BeginInvoke(new Action(() => ProgressPercentage = 100.0 * _done / LastResultViewModel.ExperimentRound.TotalNumSpots));
            });
            AddStatusLog("Finished estimating drift");
            // These three posts run on the dispatcher in this order: zero adjustment, replot, then
            // the report switch.
            Application.Current.Dispatcher.BeginInvoke(new Action(LastResultViewModel.ZeroAdjustment));
            Application.Current.Dispatcher.BeginInvoke(new Action(LastResultViewModel.ReplotResponse));
            // timePoint is captured, so after a whole-experiment run it holds int.MinValue and
            // picks BaselineDrift. A positive time point picks BaselineDriftAt. If no cluster ran,
            // 0 remains and BaselineDriftAt is chosen.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => ReportView = ((timePoint < 0) ? "BaselineDrift" : "BaselineDriftAt")));
        }

        /// <summary>
        /// Command for checking drifting effect of kinetics during the baseline.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void CheckBackgroundConsistency()
        {
            // Changed 2 -> 10, 2024/07/31, 
            // if we set 2, then 5s*30spot/sec = 150
            // In project "Stable," we need 5s*300spot/frame.
            // So we need to set 10 to avoid a possible overflow from sattelite.

            // Changed 10 -> 50, 2024/08/05
            // 30spot/sec -> 100spot/sec
            var step = 50;
            // Only the last picked column of each image set is kept, through
            // PickLastColumns(maxColumns).
            var maxColumns = 1;
            var experimentRound = LastResultViewModel.ExperimentRound;

            // Calcualte in detail.
            int columns = 0;
            // The first baseline timing is used only in the PseudoPoint log lines below.
            var times = experimentRound.GetBaselineTimings().Item1;
            using (ProgressBarManager.Progress())
            {
                // do many
                columns = Calc(ReactionPhase.Baseline);
                // A result of -1 means the first chunk of the baseline phase showed a reaction
                // column error below 5e-5.
                AddStatusLog($"Baseline regions are checked (TruePoint = {columns})");
                AddStatusLog($"Baseline regeions are checked (PseudoPoint = {times})");
            }
            // Skip if columns == -1.
            if (columns == -1)
            {
                // On -1 the view is zero-adjusted and replotted, and the per-phase images and
                // timeline summaries are skipped.
                LastResultViewModel.ZeroAdjustment();
                LastResultViewModel.ReplotResponse();
                return;
            }

            // phase report
            int count = 0;
            AddStatusLog("Start preparing snap images");
            // Adds one phase's Calc result to the shared count. Interlocked keeps the sum exact if
            // calls overlap.
            void updateStringColumns(ReactionPhase item)
            {
                Interlocked.Add(ref count, Calc(item));
            }

            // Calc columns for each reaction phase
            using (ProgressBarManager.Progress())
            {
                // Array.ForEach runs the phases one after another in SamplePhases order. count
                // ends as the sum of the per-phase results.
                Array.ForEach(experimentRound.SamplePhases.Select(phase => phase.Phase).ToArray(), updateStringColumns);
            }
            AddStatusLog($"Each phase has columns (TruePoint = {count})");
            AddStatusLog($"Each phase has columns (PseudoPoint = {times})");
            LastResultViewModel.ZeroAdjustment();
            LastResultViewModel.ReplotResponse();
            // The report switches to the consistency view only after both the baseline and the
            // per-phase calculations have finished.
            ReportView = "BaselineConsistency";

            // All calc. Additional calculation depends on memory usage.
            AddStatusLog("End of preparing all snap images");
            AddStatusLog($"Reaction Column Mean Error : {LastResultViewModel.ExperimentRound.ReactionColumnMeanError}");
            AddStatusLog($"Whole Column Mean Error    : {LastResultViewModel.ExperimentRound.WholeColumnMeanError}");

            // Analyze spot timeline feature
            var timelineDictionary = new Dictionary<string, List<SpotWave>>();
            var spotCountDictionary = new Dictionary<string, int>();
            // Groups spots by the name part of their timeline. A later summary is written for each
            // name.
            foreach (var spot in experimentRound.IterateSpots())
            {
                string? key;
                // A null TimelineName is matched as empty text, so such spots fall under
                // unspecified.
                var match = TimelineRegex.Match(spot.TimelineName ?? "");
                if (match.Success == false)
                {
                    key = "unspecified";
                }
                else
                {
                    key = match.Groups[1].Value;
                }
                // The list is created before the unspecified check, so the unspecified key also
                // gets an entry, which stays empty and is still summarized below.
                if (timelineDictionary.ContainsKey(key) == false)
                {
                    timelineDictionary[key] = new List<SpotWave>();
                    spotCountDictionary[key] = 0;
                }

                if (key == "unspecified")
                {
                    continue;
                }

                // Each wave combines the round's reaction timings with the first element of the
                // spot's reaction and satellite key points.
                var register = new SpotWave(experimentRound.ReactionTimings, spot.ReactionKeyPoints.Item1, spot.SatelliteKeyPoints.Item1);
                // The list is filled through a synchronous dispatcher call, so every add finishes
                // before the next spot is read.
                Application.Current.Dispatcher.Invoke(new Action(() => timelineDictionary[key].Add(register)));
            }
            // Every key, including any empty unspecified group, gets its own summary dumped once
            // for "Reaction" and once for "Satellite".
            foreach (var key in timelineDictionary.Keys)
            {
                var summary = new SpotWaveSummary(timelineDictionary[key], key);
                summary.Dump("Reaction");
                summary.Dump("Satellite");
            }


            int Calc(ReactionPhase item)
            {
                // Takes the reaction and satellite image slices for the phase with the (50, 300)
                // argument. The two items of the returned pair are processed the same way.
                var reactionImages = experimentRound.ImageSlicesAt(item, (50, 300));
                DenseMatrix[] reactionColumns, satelliteColumns;
                var _count = 0;
                using (ProgressBarManager.Progress())
                {
                    // From each image set, every 50th-column pick is narrowed to the last
                    // maxColumns entries before their means are taken.
                    reactionColumns = reactionImages.Item1.PickColumns(50).PickLastColumns(maxColumns).ToArray();
                    satelliteColumns = reactionImages.Item2.PickColumns(50).PickLastColumns(maxColumns).ToArray();
                }

                // 2024/08/05, 47s
                // Calc image pixel level column mean value at btimap format.
                // From that, we have a first look at who consistent the baseline region is.
                // These columns are like (800, 40000x5s) bilayer images.
                // Each columns has a mean value of 16bit value.
                // First image is V as bilayer, second is H as bilayer, third image is their mixture.
                // The mean value of column mean value (V = 841, H = 869).
                // The column has 41217 pixels.
                // The standard deviation of column mean value (V = 19.2, H 28.7). How small!
                var reactionColumnMeans = reactionColumns.Select(item => item.Values.Average()).ToArray();
                var satelliteColumnMeans = satelliteColumns.Select(item => item.Values.Average()).ToArray();
                using (ProgressBarManager.Progress())
                {
                    // Walks the column means in chunks of 5000. Example: 12000 means give chunks
                    // starting at 0, 5000 and 10000.
                    int chunkSize = 5000;
                    for (int start = 0; start < reactionColumnMeans.Length; start += chunkSize)
                    {
                        // Because chunkSize is even, left always equals start. The start + 1
                        // branch would be taken only with an odd chunk size.
                        int left = chunkSize % 2 == 0 ? start : start + 1;
                        // Runs synchronously on the UI thread, so the error values read just below
                        // already include this chunk.
                        Application.Current.Dispatcher.Invoke(new Action(
                            () => LastResultViewModel.ExperimentRound.UpdateAverageVarianceOfBaseline(reactionColumnMeans, satelliteColumnMeans, left, chunkSize)));

                        // Calc RMS deviation from mean value of the mean value of column.
                        // This is an average of three images. See above.
                        // Result and log about this calcualtion
                        var message = $"Detect unstable regions Column (start={left}) (cols {chunkSize}) RMS_Reactionision {LastResultViewModel.ExperimentRound.ReactionColumnMeanError} RMS_Satellitesio n{LastResultViewModel.ExperimentRound.SatelliteColumnMeanError}";
                        // Logging and the threshold test run on every chunk while _count is still
                        // zero. An error below 5e-5 ends the whole phase at once with -1.
                        if (_count == 0)
                        {
                            AddStatusLog(message);
                            if (LastResultViewModel.ExperimentRound.ReactionColumnMeanError < 5e-5)
                            {
                                _count = -1;
                                return _count;
                            }
                        }

                        // Update variance, mean
                        // Regional info (allways same thing, but we need to place that data to somewhere once)
                        // Same execution will run on all spots by calling a method of SPRiSpot class.
                        // This run parallelly, but each spot leads to different result.
                        Interlocked.Add(ref _count, columns / 5000);
                    }

                    // With nothing added, including the case of no column means at all, the result
                    // falls back to 1601. Each later phase therefore also contributes 1601 to
                    // count.
                    if (_count == 0)
                    {
                        _count = 1601;
                    }
                }
                return _count;
            }
        }
        #endregion
        #region Signal related

        /// <summary>
        /// Command for computing noise.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]

        
        private void ComputeNoise()
        {
            // Autosaves before the noise pass, which clears and rewrites per-spot drift data.
            AutosaveIfNecessary();
            
            using (ProgressBarManager.Progress())
            {
                // Resets the bound progress value before the clustered updates begin.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => ProgressPercentage = 0.0));
                // Item1 and Item2 of the baseline timing set the SNR window. Example: 100 and 20
                // give frames 80 to 120.
                var timings = LastResultViewModel.ExperimentRound.GetBaselineTimings();
                Array.ForEach(LastResultViewModel.ExperimentRound.IterateSpots().ToArray(), spot => spot.Satellite.DriftCheckerY = null);
                // The action does not use the array it receives. Each call recomputes the whole
                // SNR map over the same window, synchronously on the UI thread.
                var foreachUpdate = new Action<string[]>((array) => 
                    Application.Current.Dispatcher.Invoke(() => LastResultViewModel.ExperimentRound.UpdateFrameSNRMap(timings.Item1-timings.Item2, timings.Item1+timings.Item2)));
                    // With step 1 the update runs once per spot hash.
                    WeltaDor.SPRiExtensions.DoClusterwise(LastResultViewModel.ExperimentRound.IterateSpots().Select(item => item.DataHash), step: 1, foreachUpdate);
                    // A single replot after all the updates, run synchronously on the UI thread.
                    Application.Current.Dispatcher.Invoke(new Action(LastResultViewModel.ReplotResponse));
            }
        }

        /// <summary>
        /// Comand for fully auto analysis - plot response, set reference points, exclude unstable spots, decide reaction key point and satellite key point, drop outliers, update refractive index, 
        /// compute total refractive index related chages - detailed (reducing csv file size due to conversion to RIU from response), compute total refractive index related changes - traditional 
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task AnalyzeAll()
        {
            // Autosaves first, so the state before a full analysis is kept.
            AutosaveIfNecessary();
            // Controversy is fed the spot injections and measured only when a glycerol calibration
            // is loaded. Its gauge and penalty counts go to Debug.Print, which writes only in
            // debug builds.
            if (IsGlycerolLoaded)
            {
                Controversy.Instance.EntityCollection = LastResultViewModel.ExperimentRound.IterateSpots().Select(item => item.Injection).ToArray();
                Controversy.Instance.IsPassiveGlycerolCalibration = PassiveGlycerolCalibration;
                Controversy.Instance.Measure();
                var _time = Controversy.Instance.Gauge;
                System.Diagnostics.Debug.Print($"{_time}");
                System.Diagnostics.Debug.Print(string.Join(",", Controversy.Instance.Penalties.Select(item => item.Count)));
            }
            // Times only the ComputeAll call. The elapsed milliseconds are written to the status
            // log.
            var totalTime = new Stopwatch();
            totalTime.Start();
            // Two progress reporters are created from the manager: one labelled "Start" and one
            // labelled "Complete each". ComputeAll receives both.
            await LastResultViewModel.ComputeAll(new IProgress<Ralmera.ProgressReport>[] { ProgressBarManager.Progress("Start"), ProgressBarManager.Progress("Complete each") });
            totalTime.Stop();
            AddStatusLog($"Command AnalyzeAll ended (took {totalTime.Elapsed.TotalMilliseconds} miliseconds)");
        }

        /// <summary>
        /// Command for data extraction from exciting rows
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand(AllowConcurrentExecutions = true)]
        async Task ExtractData()
        {
            // Do this command with sync. <- to avoid that causing by more than one click.
            using (ProgressBarManager.Progress())
            {

                // The automatic glycerol calibration runs only when passive calibration is off and
                // no curve is loaded yet. Otherwise the command goes straight to loading the
                // results.
                if (PassiveGlycerolCalibration == false)
                {
                    if (IsGlycerolLoaded == false)
                    {
                        // Reference files are collected recursively from a fixed directory. The
                        // next log and guard depend on what that search found.
                        var pathForGlycerolReferences = @"G:\SIGNAL-Work\analyst\ReferenceStudy\Experimental\GlycerolStudy";
                        this.AddStatusLog($"Loading hit point files for glycerole calibratoin");
                        FileIO.GetPathsFromRecursive(pathForGlycerolReferences);
                        if (RefreshLastResult() == false)
                        {
                            return;
                        }
                        this.AddStatusLog($"Number of reference files: {FileIO.Paths.Length}");
                        // With no reference files found, the else branch returns and ends the
                        // whole command before any results are loaded.
                        if (0 < FileIO.Paths.Length)
                        {
                            AddStatusLog($"Try to analyze reference files for glycerol regression.");
                            using (ProgressBarManager.Progress(Progress.ProgressBarManager.LabelType.Glycerol))
                            {
                                var intermediateYSpots = new List<SPRiSpot>();
                                // Enumrate csv file and load FullY of injection phase.
                                this.AddStatusLog($"Loading hit point files of gycerol solutoins.");
                                AddStatusLog($"Including {FileIO.Paths.Length} guest files");
                                foreach (var injectionYProfilePath in FileIO.Paths)
                                {
                                    var directory = Path.GetDirectoryName(injectionYProfilePath);
                                    this.AddStatusLog($"Data are stored at {directory}");
                                    // Runs the value-view macro on each reference file, then reads
                                    // two tab-separated files from the same directory. A directory
                                    // without the border file is skipped.
                                    RunMacro.RunGlycerolLikeValueView(injectionYProfilePath, false);
                                    var borderPath = directory + "\\01_Reveal_SampleWellBoarder.txt";
                                    if (File.Exists(borderPath) == false)
                                    {
                                        continue;   
                                    }
                                    // The header row gives the position of Number_of_hits. Every
                                    // later row is read at that position with int.Parse, which
                                    // throws on a non-integer cell.
                                    var we = (from line in File.ReadAllLines(borderPath) select line.Split('\t')).ToArray();
                                    var index = Array.IndexOf(we[0], "Number_of_hits");
                                    var offsets = new List<int>();
                                    // Builds running totals. Example: hits of 3, 5 and 2 give
                                    // offsets 3, 8 and 10, which CreateSpots uses to split the
                                    // value-view rows.
                                    foreach (var length in we.Skip(1).Select(line => int.Parse(line[index])))
                                    {
                                        if (offsets.Count == 0)
                                        {
                                            offsets.Add(length);
                                        }
                                        else
                                        {
                                            offsets.Add(length + offsets.Last());
                                        }
                                    }

                                    var offsetsAsArray = offsets.ToArray();
                                    var valueviewPath = directory + "\\02_SpotValueView.txt";
                                    var lines = (from line in File.ReadAllLines(valueviewPath) select line.Split('\t')).ToArray();
                                    intermediateYSpots.AddRange(SPRiSpot.CreateSpots(lines, "A1", false, offsetsAsArray));
                                }

                                // Clearing the label mapping here means the labels are rebuilt for
                                // the glycerol round.
                                LabelMapping.Clear();
                                this.AddStatusLog($"Computing of refractive changes wrt evaporating step");
                                ExperimentRound? experimentRound = null;
                                // The processor starts with no rows. Its samples are the spots
                                // gathered above, and its reaction and satellite timings are set
                                // before it runs.
                                var processor = new SPRiMacroQueue(new string[0][], "double dissosiation paper", false);
                                processor.SamplesFromDescribed = intermediateYSpots.ToArray();
                                processor.ReactionTimings = new MVVM.SpotReactionTimeSpan(96, 2, 5, 280, 300);
                                processor.SatelliteTimings = new MVVM.SpotReactionTimeSpan(0, 1, 20, 400, 500);
                                var skip = new SPRiDataFrameWrapper[0];
                                // The drift reference frames are combined with the processor's
                                // queried output. An empty array is passed as the skip list.
                                var glycerolParent = SPRiDataFrameWrapper.Compose(DriftCollection.References.ToArray(), ((DataSource)processor.Asycn(skip)).QueryAll());
                                // Any failure while selecting or building the round drops the
                                // composed data through ErrorDataStrategy and ends the command.
                                try
                                {
                                    glycerolParent.SelectForAnalysis(DriftCollection.References.Count);
                                    experimentRound = new ExperimentRound(glycerolParent, 23, 23, 2, 5, 280, 300, 0, 1, 20, 400, 500);
                                }
                                catch
                                {
                                    this.AddStatusLog("Something went wrong. Dropping received data.");
                                    ErrorDataStrategy(glycerolParent);
                                    this.AddStatusLog($"Computing of refractive index unit changes of glycerol solution finished.");
                                    return;
                                }
                                // Immediately calc statistics which only depends on raw sectorgrams.
                                experimentRound.IterateSpots().ForEach(x => x.InitialGathering());
                                // Per-spot initial gathering runs before and again after
                                // CalcPerSpotProperties. Repair hints come last.
                                experimentRound.CalcPerSpotProperties();
                                experimentRound.IterateSpots().ForEach(spot => spot.InitialGathering());
                                experimentRound.HintBaseLineRepairs(null);

                                // Take latest calibration values measured by external chip with glycerol solution.
                                // Do linear regression using all data in each phase.
                                MixedExperimentRound = new GlycerolCalibrator(experimentRound);
                                // The calibrator here is built from the whole glycerol round. Its
                                // coefficients are published and the curve is marked first order
                                // and loaded.
                                CalibrationParams = MixedExperimentRound.Coefficients;
                                CalibrationPolynomialOrder = 1;
                                IsGlycerolLoaded = true;
                                LastResultViewModel.ReplotResponse();

                                // Some logging.
                                this.AddStatusLog($"Computing of refractive index unit changes of glycerol solution finished");

                                // Completion is shown before the data store receives Injected.
                                ProgressPercentage = 100;
                                dataStore.Inject(Injected);
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                this.AddStatusLog($"Loading hit point files of results to be analyzed.");
                SPRiDataFrameWrapper parent;
                // The loop ends only through break once a round builds successfully, or through
                // the two returns. A failed attempt is dropped and the file search runs again.
                do
                {
                    var pathForResults = @"G:\SIGNAL-Work\analyst\ReferenceStudy\Experimental\AGS\GamaGard\";
                    // The search looks for 02_SpotValueView.txt files. The 50 is passed to the
                    // search as its third argument.
                    FileIO.GetPathsFromRecursive(pathForResults, "02_SpotValueView.txt", 50);
                    if (RefreshLastResult() == false)
                    {
                        return;
                    }
                    this.AddStatusLog($"Number of reference files has {FileIO.Paths.Length} Items");

                    // No result files ends the command, after any glycerol calibration already
                    // done.
                    if (FileIO.Paths.Length == 0)
                    {
                        return;
                    }

                    var processor = new SPRiMacroQueue(new string[0][], "double dissosiation paper", false);
                    processor.ReactionTimings = new MVVM.SpotReactionTimeSpan(96, 2, 5, 280, 300);
                    processor.SatelliteTimings = new MVVM.SpotReactionTimeSpan(0, 1, 20, 400, 500);
                    this.AddStatusLog($"Number of ponetial spot values are {FileIO.Paths.Length}");
                    //one
                    var skip = FileIO.Paths[0];
                    // The first found path is passed to the processor, and its output is combined
                    // with the drift references.
                    parent = SPRiDataFrameWrapper.Compose(DriftCollection.References.ToArray(), ((DataSource)processor.Asycn(skip)).QueryAll());
                    try
                    {
                        parent.SelectForAnalysis(DriftCollection.References.Count);
                        // The round is built only to check that the composition works and is then
                        // discarded. Success logs the file and leaves the loop.
                        _ = new ExperimentRound(parent, 23, 23, 2, 5, 280, 300, 0, 1, 20, 400, 500);
                        this.AddStatusLog($"{skip} will be analyzed.");
                        break;
                    }
                    catch
                    {
                        this.AddStatusLog("Something went wrong with this data. Dropping received data.");
                        ErrorDataStrategy(parent);
                        continue;
                    }
                } while (true);

                AreReferencesPresent = true;
                // resultRound is built from the accepted composition with the constructor's other
                // arguments left out. It is used only for the file count logged next.
                var resultRound = new ExperimentRound(parent);

                // Correlate files
                this.AddStatusLog($"Loaded {resultRound.NumSpotValueViewMacroPath} files");
                using (ProgressBarManager.Progress(Progress.ProgressBarManager.LabelType.Correlate))
                {
                    var outlierObserved = new OutlierCollection();
                    // From here on the steps act on LastResultViewModel.ExperimentRound, starting
                    // with initial gathering against the outlier camera at 0.0001.
                    var _outliers = LastResultViewModel.ExperimentRound.InitialGathering(outlierObserved.Camera, 0.0001);
                    this.AddStatusLog($"Initial event found =  RMS_Reactionision {LastResultViewModel.ExperimentRound.ReactionColumnMeanError} RMS_Satellitesio n{LastResultViewModel.ExperimentRound.SatelliteColumnMeanError}");

                    // Process references. -> FOR MULTIMODEL
                    foreach (var mixed in LastResultViewModel.ExperimentRound.IterateSpots())
                    {
                        // Correct if mixed has multi model.
                        if (mixed.KindOfMulti != KindOfMixtureContents.OnlyCalibrants && mixed.KindOfMulti != KindOfMixtureContents.Analyte)
                        {
                            // exclude measured calibration spots.
                            LastResultViewModel.ExperimentRound.ExcludeSpot(mixed.DataHash);
                        }
                    }

                    // The progress value is set to 100 right before the exclusion of unstable
                    // spots at 0.01.
                    ProgressPercentage = 100;
                    (int total, int[] usabilities) = LastResultViewModel.ExperimentRound.ExcludeUnstableSpots(0.01);
                    // Logs only categories that have a positive count. Each label is the category
                    // index times 1.2345, shown with that count.
                    for (var category = 0; category < usabilities.Length; category += 1)
                    {
                        if (usabilities[category] > 0)
                        {
                            AddStatusLog($"Center Value categorized {1.2345 * category} +/- {usabilities[category]}");
                        }
                    }

                    // Position sets are registered under keys 3 and 2: the round's positions
                    // expanded with 1, and the non-null conditions of its spots.
                    var positions = new SpotExtensions.PositionDictionary();
                    positions.Add(3, LastResultViewModel.ExperimentRound.ExpandToPositions(1));
                    positions.Add(2, (from spot in LastResultViewModel.ExperimentRound.IterateSpots() where spot.Condition != null select spot.Condition).ToArray());
                    var depolyment = LastResultViewModel.ExperimentRound.PickMinimallyDeployedSpot(positions);
                    // Excludes spots whose X and Y locations are both negative. A spot with only
                    // one negative coordinate stays.
                    LastResultViewModel.ExperimentRound.ExcludeSpots(loc => loc.X < 0 && loc.Y < 0);

                    // To this, we need to stop because we have never seen how many calibration expolused in the experiment.
                    LastResultViewModel.ExperimentRound.ExcludeCertainVerticalStrips(new int[][] { new int[] { 20, 3, 10 }, new int[] { 21, 3, 10 }, new int[] { 22, 3, 10 } });
                    // Add drug information here.
                    // The spot which has drug and receipt information will be kept. :: if (sample_ID_4.Count() == 1)
                    LastResultViewModel.ExperimentRound.ExcludeSpots((_spot) => { return _spot.Condition == null || _spot.Condition.Drugs == null || _spot.Condition.Drugs.Length == 0 || _spot.Condition.Drugs[0].SMILES == null; });
                    // Repair hints are recomputed after every exclusion above, so they cover only
                    // the spots that remain.
                    LastResultViewModel.ExperimentRound.HintBaseLineRepairs(null);

                    // RIU values are computed only when a calibration exists. Each spot passes its
                    // injection and sensitivity sum to the calibrator.
                    if (IsGlycerolLoaded)
                    {
                        foreach (var spot in LastResultViewModel.ExperimentRound.IterateSpots())
                        {
                            spot.ComputeRiuFromCalibrationCurve(MixedExperimentRound,spot.Injection, spot.SensitivitySum);
                        }
                    }
                    
                    // Before importing glycerol data, we analyze futher.
                    // This will be done after refractive unit measuring and normalizing.
                    LastResultViewModel.ReplotResponse();
                }


                AddStatusLog($"Ended extracting experimental data. Number of spots {LastResultViewModel.ExperimentRound.TotalNumSpots}");
                

                this.AddStatusLog($"Exporting experimental data for debugging.");
                string path;
                // Builds the debug file name from the first result file's directory. Example: a
                // directory named plateA gives plateA_Pre_{PreReactionDuration}_Dissociation_…
                // .json inside that directory.
                if (FileIO.Paths.Length != 0)
                {
                    var line = FileIO.Paths[0];
                    var directory = Path.GetDirectoryName(line);
                    path = $"{directory}\\{Path.GetFileName(directory)}_Pre_{PreReactionDuration}_Dissociation_{DissociationDuration}_Regen_{RegenDuration}_PostRegen_{PostRegenDuration}.json";
                }
                else
                {
                    // Without paths, the file goes to a rooted Save Points folder and uses
                    // Injections as its prefix.
                    var directory = "\\Save Points";
                    path = $"{directory}\\{"Injections"}_Pre_{PreReactionDuration}_Dissociation_{DissociationDuration}_Regen_{RegenDuration}_PostRegen_{PostRegenDuration}.json";
                }
                // The spot injections are written as one list to the JSON path and awaited before
                // the exports start.
                await (from instance in LastResultViewModel.ExperimentRound.IterateSpots() select instance.Injection).ToList().SaveToFile(path);
                AddStatusLog($"Debug file exported at {path}");
                // The three exports run in this order. ExportKinetics opens its own folder dialog,
                // and cancelling it skips only the plot export.
                ExportKinetics();
                ExportValReads();
                ExportSubmissionData();
            }
        }
        #endregion
        #region Post command.

        /// <summary>
        /// Command for allow user to conntrol visible report area. 
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ControlAndScreen()
        {
            // Chooses the two-area report layout and the Reactions view together.
            Report.VisibleAreas = NumVisibleAreas.Number2Report;
            ReportView = "Reactions";
        }

        /// <summary>
        /// Command for showing all visualization of data cleansing.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void DataCleansing()
        {
            // Sets the one-reaction, one-detail layout and switches the report to the cleansing
            // view.
            Report.VisibleAreas = NumVisibleAreas.Number1_Reaction_1_Detail;
            Report.View = "DataCleansing";
        }

        /// <summary>
        /// Command for prepare negative control setting spot.
        /// </summary>
        [RelayCommand]
        private void SetupNegCtrl()
        {
            // Same layout as the cleansing view. Only the report view name differs.
            Report.VisibleAreas = NumVisibleAreas.Number1_Reaction_1_Detail;
            Report.View = "NegCtrlSetup";
        }

        /// <summary>
        /// Command for prepare metadata only - i.e. sample info and receipt info
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ScreenDataOnly()
        {
            // Same layout again, this time with the metadata-only view.
            Report.VisibleAreas = NumVisibleAreas.Number1_Reaction_1_Detail;
            Report.View = "DataOnly";
        }
        #endregion
        #region Fitting command from Binder.
        /// <summary>
        /// Command for fit curve for all loaded injection.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand(AllowConcurrentExecutions = true)]
        
        private async Task PerformFitting(object? observer, CancellationToken token)
        {
            // Autosaves before fitting, so the state before the new fit options take effect is
            // kept.
            AutosaveIfNecessary();
            AddStatusLog("Begin fitting with new options.");
            // Fitting reports success as a bool. On false, the remaining count shows how many
            // spots were left uncomputed.
            if (await LastResultViewModel.Fitting(observer))
            {
                AddStatusLog("");
                AddStatusLog("");
                AddStatusLog("Fitting ended.");
            }
            else
            {
                AddStatusLog("");
                AddStatusLog($"Fitting stoped because of the exception. Remaining spots {LastResultViewModel.ExperimentRound.NumSpotToCompute}");
            }
        }

        /// <summary>
        /// Command for cleaning up the fitting curve.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ClearFitting()
        {
            // Removes the fitted curves of every spot in the round, with no confirmation step.
            LastResultViewModel.ExperimentRound.ClearAllFitting();
            AddStatusLog("All fitting curve was purged.");
        }
        #endregion

        #region Post process 
        /// <summary>
        /// Command for summary providing.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void SummerizeHitsBySpots()
        {
            // Groups spots by their Y location and writes one block per row to the log.
            foreach (var spots in LastResultViewModel.ExperimentRound.IterateSpots().PartitionBy(item => item.Location.Y))
            {
                AddStatusLog($"Summerize hit sequence at row {spots.Key}");
                // Within a row, spots are partitioned by X using whether they have any hits. Each
                // entry prints the inner key, the outer key, and the outer key plus the group
                // length minus one. Example: key 4 with three spots ends at 6.
                var grouped = spots.Value.PartitionBy(item => item.Location.X, item => item.Hits.Length > 0).SelectMany(item => (from value in item.Value select $"[{value.Key}, {item.Key}, {item.Key + item.Value.Length - 1}]")).ToArray();
                AddStatusLog($"{string.Join(",", grouped)}");
                AddStatusLog($"Reported hits");
            }

            AddStatusLog($"Summarizing of hits finished");
        }
        #endregion

        #region Export.
        /// <summary>
        /// Command for export values spot-by-spot.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]

        private void ExportValReads()
        {
            // Both table exports share ExportTable. Only the spot member passed in differs.
            ExportTable(SPRiSpot.OrderByCutSectors); 
        }

        /// <summary>
        /// Command for export kinetic table - spot-by-spot: each binding affinity parameters.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ExportSubmissionData()
        {
            ExportTable(SPRiSpot.GetElementsAboutBindingProperty);
        }

        /// <summary>
        /// Command for export kinetic plots
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ExportKinetics()
        {
            // A folder must be chosen. Cancelling writes nothing.
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (System.Windows.Forms.DialogResult.OK != dialog.ShowDialog())
            {
                return;
            }

            // The folder label is the first distinct non-empty RawTimeline. If every spot's
            // RawTimeline is empty, ElementAt(0) throws before any file is written.
            var experimentLabel = (from spot in LastResultViewModel.ExperimentRound.IterateSpots() where spot.RawTimeline != string.Empty select spot.RawTimeline).Distinct().ElementAt(0);
            var spots = LastResultViewModel.ExperimentRound.IterateSpots();
            // Spots are plotted in parallel. CreateDirectory does not fail when the folder already
            // exists, so concurrent calls are harmless, and spots that share a RawTimeline write
            // to the same PNG name.
            var saveLock = new object();
            Parallel.ForEach<SPRiSpot>(spots.ToArray(), (spot) =>
            {
                var pngPath = $@"{dialog.SelectedPath}\{experimentLabel}\{spot.RawTimeline}.png";
                if (!Directory.Exists($@"{dialog.SelectedPath}\{experimentLabel}"))
                {
                    Directory.CreateDirectory($@"{dialog.SelectedPath}\{experimentLabel}");
                }

                // Each plot shows the spot's association timings against the Y values of its
                // injection points.
                var image = new ScottPlot.Plot();
                image.AxisScaleLock(true);
                image.AddScatter(spot.AssosiatingTimings, (from value in spot.Injection select value.Y).ToArray());
                lock (saveLock)
                {
                    image.SaveFig(pngPath);
                }
            });
        }

        /// <summary>
        /// Command for exporting scatter plot
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void SignalScatterPlot()
        {
            var ExperimentRound = LastResultViewModel.ExperimentRound;
            
            // Writes to a fixed CSV path and replaces any existing file there.
            using (var outfile = new StreamWriter(@"D:\DB\GamaGardTMP3.csv"))
            {
                var spotinfos = new List<string>() { "Sample ID_4[ExpCondition]", "Sample_Well[ExpCondition]", "CompoundID_2[ExpCondition]", "SampleType_2[ExpCondition]"};
                var anotations = spotinfos.ToArray();

                var targets = new List<string>() { "KD_GN", "NEChisq_GN", "Bulk_Status", "RI_At_Dis_Phase(RIU)", "RI_At_Assosiation_Phase(RIU)" };
                var featurenames = targets.ToArray();

                // The header lists the annotation names, then each statistic name with a
                // "[Choose]" suffix, in the same order as the values written per row.
                spotinfos.AddRange(targets.Select(item => $"{item}[Choose]"));
                outfile.WriteLine($"{string.Join(",", spotinfos)}");
                // A spot missing any annotation or statistic is left out entirely. Commas inside
                // values become underscores, so "1,2" is written as 1_2 and the columns stay
                // aligned.
                foreach (var spot in ExperimentRound.IterateSpots())
                {
                    bool loss = false;
                    var writes = new List<string>();
                    foreach (var item in anotations)
                    {
                        if (spot.Annotation.ContainsKey(item) == false)
                        {
                            loss = true;
                            break;
                        }
                        writes.Add(spot.Annotation[item].Replace(",", "_"));
                    }

                    if (loss == true)
                    {
                        continue;
                    }

                    foreach (var item in featurenames)
                    {
                        if (spot.StaticsQueue.ContainsKey(item) == false)
                        {
                            loss = true;
                            break;
                        }
                        writes.Add(spot.StaticsQueue[item].ToString().Replace(",", "_"));
                    }
                    if (loss == true)
                    {
                        continue;
                    }
                    outfile.WriteLine($"{string.Join(",", writes)}");
                }
            }
        }
        #endregion

        #region methos that might be swaped after building entryScripter
        /// <summary>
        /// Command to prepare support for word, powerpoint and excel report export.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private async Task ExportRawData(object observer)
        {
            // Logs the managed thread id to show which thread the command runs on.
            AddStatusLog($"{Thread.CurrentThread.ManagedThreadId} in exportRawData");
            // The parameter must be a ProgressBar. Anything else throws before the bar changes.
            if (observer is not System.Windows.Controls.ProgressBar progressBar)
            {
                throw new Exception();
            }

            // Steps of 4 from 0 up to 252 give 64 iterations. Each adds 1 to the bar and waits 100
            // ms on a pool thread, for about 6.4 seconds in total.
            for (var step = 0; step < 256; step += 4)
            {
                progressBar.Value++;
                await Task.Run(() => Thread.Sleep(100));
            }

            AddStatusLog($"Process ended");
        }

        /// <summary>
        /// Command for word report export.
        /// </summary>
        [RelayCommand]
        [ExcludeFromCodeCoverage]
        private void ExportWordReport(string word)
        {
            Debug.WriteLine($"Exporting word report {word}");

            // The module shouldn't be here
            static void Molding(MemoryStream stream)
            {
                // Opens the in-memory copy as editable. The changes are saved into the stream when
                // the document is disposed at the end of this block.
                using (var document = WordprocessingDocument.Open(stream, true))
                {
                    var documentPart = document.MainDocumentPart;
                    if (documentPart.Document.Body is null)
                    {
                        throw new Exception();
                    }

                    // The paragraph list is taken before any edit, so the indexes used for removal
                    // refer to the template's original order.
                    var paragraphs = (from para in documentPart.Document.Body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>() select para).ToList();
                    // Clones the first paragraph style. First throws if the template has no
                    // paragraph style.
                    var baseStyle = documentPart.StyleDefinitionsPart.Styles.Elements<DocumentFormat.OpenXml.Wordprocessing.Style>().First(candidate => candidate.Type == DocumentFormat.OpenXml.Wordprocessing.StyleValues.Paragraph).Clone() as DocumentFormat.OpenXml.Wordprocessing.Style;
                    if (baseStyle is null)
                    {
                        throw new Exception();
                    }

                    DocumentFormat.OpenXml.Wordprocessing.StyleRunProperties? _run = baseStyle.StyleRunProperties;
                    baseStyle.StyleId = $"New Style";
                    baseStyle.StyleName = new DocumentFormat.OpenXml.Wordprocessing.StyleName() { Val = "New Style" };
                    // Appended under the new id and name, so paragraphs can refer to it by "New
                    // Style" without changing the style it was cloned from.
                    documentPart.StyleDefinitionsPart.Styles.AppendChild(baseStyle);
                    // After the append, the last StyleRunProperties in the styles part belongs to
                    // the new style if the clone carries one.
                    DocumentFormat.OpenXml.Wordprocessing.StyleRunProperties? run = documentPart.StyleDefinitionsPart.Styles.Descendants<DocumentFormat.OpenXml.Wordprocessing.StyleRunProperties>().LastOrDefault();
                    if (run is not null)
                    {
                        DocumentFormat.OpenXml.Wordprocessing.FontSize? fontSize = run.FontSize;
                        if (fontSize is null)
                        {
                            fontSize = new DocumentFormat.OpenXml.Wordprocessing.FontSize();
                            run.Append(fontSize);
                        }
                        // FontSize values are in half-points, so "40" is 20 pt.
                        fontSize.Val = "40";
                        DocumentFormat.OpenXml.Wordprocessing.Text text = new DocumentFormat.OpenXml.Wordprocessing.Text() { Text = @"Test sample for SIGNAL pair production pipeline: Analytes are serial dilution of cycloguanil and the pair cycloguanil/pyrimethamine." };
                        DocumentFormat.OpenXml.Wordprocessing.Run _run2 = new DocumentFormat.OpenXml.Wordprocessing.Run(text);
                        DocumentFormat.OpenXml.Wordprocessing.Paragraph _paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(_run2);
                        _paragraph.ParagraphProperties = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties() { ParagraphStyleId = new DocumentFormat.OpenXml.Wordprocessing.ParagraphStyleId() { Val = "New Style" } };
                        // Removes the template's first, third and fifth paragraphs. The template
                        // needs at least five body paragraphs, or the index lookup throws.
                        _ = documentPart.Document.Body.RemoveChild(paragraphs[0]);
                        _ = documentPart.Document.Body.RemoveChild(paragraphs[2]);
                        _ = documentPart.Document.Body.RemoveChild(paragraphs[4]);

                        // The new styled paragraph becomes the first body element.
                        _ = documentPart.Document.Body.InsertAt(_paragraph, 0);

                        _run = baseStyle.StyleRunProperties;

                        fontSize = _run?.FontSize;
                        if (fontSize is null)
                        {
                            fontSize = new DocumentFormat.OpenXml.Wordprocessing.FontSize();
                            baseStyle.StyleRunProperties.Append(fontSize);
                        }
                        fontSize.Val = "28";
                        // Appends a "$<name>" placeholder paragraph with the new style at the end
                        // of the body.
                        DocumentFormat.OpenXml.Wordprocessing.Text text2 = new DocumentFormat.OpenXml.Wordprocessing.Text() { Text = "$<name>" };
                        DocumentFormat.OpenXml.Wordprocessing.Run _run3 = new DocumentFormat.OpenXml.Wordprocessing.Run(text2);
                        DocumentFormat.OpenXml.Wordprocessing.Paragraph _paragraph2 = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(_run3);
                        _paragraph2.ParagraphProperties = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties();
                        _paragraph2.ParagraphProperties.ParagraphStyleId = new DocumentFormat.OpenXml.Wordprocessing.ParagraphStyleId() { Val = "New Style" };

                        _ = documentPart.Document.Body.AppendChild(_paragraph2);
                    }
                }
            }

            // A Word template must be chosen. Its path is then read from FileIO.Paths.
            if (FileIO.SelectWordTemplateFile() == false)
            {
                return;
            }

            var path = FileIO.Paths[0];
            // The report is generated from the current spots and the template, and its Word export
            // path then replaces the template path.
            _ = Report.Generate(LastResultViewModel.Spots, path);
            path = Report.Export(ReportType.Word);
            AddStatusLog($"Word report export finished. At {path}");

            // When no working directory is set, a folder dialog asks for one, because the output
            // file is written there.
            if (string.IsNullOrEmpty(FileIO.WorkingDirectory) == true)
            {
                AddStatusLog($"You must select working directory.");
                FileIO.OpenFolderDialog();
                AddStatusLog($"Work directory was set to {FileIO.WorkingDirectory} input again now.");
            }

            // The exported file is copied into memory, so Molding edits the copy and leaves the
            // exported file unchanged.
            using (var stream = new MemoryStream())
            {
                using (var file = File.OpenRead(path))
                {
                    file.CopyTo(stream);
                }

                Molding(stream);
                var outputPath = $@"{FileIO.WorkingDirectory}\test_from_codes.docx";
                using (var output = File.Create(outputPath))
                {
                    // The position is rewound after Molding, so the whole edited package is
                    // copied. File.Create replaces any earlier test_from_codes.docx.
                    stream.Position = 0;
                    stream.CopyTo(output);
                }
                AddStatusLog($"Window report molding finished : {outputPath}");
            }
        }

        /// <summary>
        /// Command for excel report export.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ExportExcelReport()
        {
            IncorrectOperator();
        }

        /// <summary>
        /// Command for powerpoint report export.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void PowerPointReport()
        {
            IncorrectOperator();
        }
        #endregion

        #region methods that might be swapped after building entryScripter

        /// <summary>
        /// Command for copying the spots site out of clipboard..
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void CopyExcludedSpots()
        {
            AddStatusLog($"You must override EntryAutomation#CopyExcludedSpots");
        }

        /// <summary>
        /// Command for counting spots heaving samples accoring to clipboard text.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void CountSamples()
        {
            // Splits the clipboard text only on CRLF and drops blank entries. Lines separated by a
            // bare LF stay together as one entry.
            var lines = System.Windows.Clipboard.GetText().Split("\r\n").Where(s => string.IsNullOrEmpty(s) == false).ToArray();
            AddStatusLog($"{lines.Length} lines was selected from Clipboard.");
            AddStatusLog($"{string.Join(", ", lines)}");
        }

        /// <summary>
        /// Command for resetting userrating.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ResetUserRating()
        {
            // Acts only when the main window is a WelreDor.MainWindow. It focuses the report grid
            // and passes "0" to the first column's OnCopyingCellClipboardContent, discarding the
            // result.
            if (Application.Current.MainWindow is not WelreDor.MainWindow mainWindow)
            {
                return;
            }
            _ = mainWindow.ReportItemsDataGrid.Focus();
            _ = mainWindow.ReportItemsDataGrid.Columns[0].OnCopyingCellClipboardContent("0");
        }

        /// <summary>
        /// Command for excluding site out of clipboard
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void ExcludeSamplesFromClipboard()
        {
            AddStatusLog("Hit UpdateUserRating");
        }

        /// <summary>
        /// Command for renaming spot of clipboard.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void RenameSamplesInClipboard()
        {
            AddStatusLog("Hit RenameSamplesInClipboard");
        }

        /// <summary>
        /// Command for highlighting spot not recorded in current experiment.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void IdentifySpotsNotInClipboard()
        {
            AddStatusLog("Computing intersections between clipboard and the experiment..");
            // Each spot is keyed as round ID, name, X and Y, joined by a comma and a space, then
            // collapsed the same way as the clipboard lines.
            var challenger = (from _spot in LastResultViewModel.ExperimentRound.IterateSpots() select $"{_spot.ExperimentRoundID}, {_spot.Name}, {_spot.Location.X}, {_spot.Location.Y}".Replace(", ", ",") ).ToArray();
            var source = new List<string>();
            using (var sr = new StringReader(System.Windows.Clipboard.GetText()))
            {
                while (sr.Peek() != -1)
                {
                    var line = sr.ReadLine();
                    if (string.IsNullOrEmpty(line) == false)
                    {
                        // Clipboard lines have every comma-space pair collapsed to a bare comma
                        // before the comparison.
                        source.Add(line.Replace(", ",","));
                    }
                }
            }

            AddStatusLog($"Source has {source.Count} items.");
            AddStatusLog($"Challenger has {challenger.Length} items.");
            // Intersect and Except use set semantics, so repeated lines count once. The
            // intersection is deferred and is evaluated again for the count and for the join.
            var intersection = source.Intersect(challenger);
            AddStatusLog($"Intersections count: {intersection.Count()}.");
            AddStatusLog($"{string.Join(", ", intersection)}");
            var unknown = source.Except(challenger).ToArray();
            AddStatusLog($"{unknown.Length} items are unknown spots (i.e. not in SampleSpots).");
            AddStatusLog($"{string.Join(", ", unknown)}");

            // The lists are always logged, but the grid and clipboard are updated only when there
            // are spots and the main window has the expected type.
            if (LastResultViewModel.Spots.Count == 0)
            {
                return;
            }

            var window = System.Windows.Application.Current.MainWindow as MainWindow;
            if (window is null)
            {
                return;
            }

            SpotGroupViewSource.Source = LastResultViewModel.Spots.Values;
            window.ExperimentDataGrid.Focus();
            // Overwrites the clipboard. The count comes from Spots on this model, and the ID list
            // comes from LastResultViewModel.Spots.
            System.Windows.Clipboard.SetText($"Total Spot Count: {Spots.Count}{Environment.NewLine}{string.Join(Environment.NewLine, LastResultViewModel.Spots.Values.Select(item => item.ExperimentRoundID))}");
        }

        /// <summary>
        /// Key of a spot used by IdentifySpotsNotInExperinment.
        /// </summary>

        static Func<SPRiSpot, string> SpotCondition = spot => string.Join(", ", new string[] { spot.ExperimentRoundID, spot.Annotation["Drug_IDs"], spot.Location.X.ToString(), spot.Location.Y.ToString() });

        /// <summary>
        /// Command for identifying the speots not been loadded from clipboard.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [RelayCommand]
        private void IdentifySpotsNotInExperinment()
        {
            // Get keys of all spots in current experiment round.
            // Get keys of all spot info of spoted.

            var keys = new HashSet<string>();
            // Collects clipboard keys into a set, after collapsing comma-space pairs and trimming,
            // so duplicate lines count once.
            using (var viewer = new StringReader(System.Windows.Clipboard.GetText()))
            {
                while (-1 < viewer.Peek())
                {
                    var line = viewer.ReadLine();
                    if (string.IsNullOrEmpty(line) == false)
                    {
                        keys.Add(line.Replace(", ", ",").Trim());
                    }
                }
            }

            // Compute difference between keys as set.
            var unknowns = (from spot in LastResultViewModel.ExperimentRound.IterateSpots() where keys.Contains(SpotCondition(spot).Replace(", ", ",").Trim()) == false select SpotCondition(spot)).ToArray();
            // Reports spots of the experiment whose key is not on the clipboard, the opposite
            // direction to the previous command. Keys come from SpotCondition and include the
            // Drug_IDs annotation.
            AddStatusLog($"{unknowns.Length} items are unknown spots (i.e. not in SampleSpots).");
            AddStatusLog($"{string.Join(", ", unknowns)}");

            // Not sure why we need the Spot Annotation tab...
            if (LastResultViewModel.Spots.Count == 0)
            {
                // With no spots, only the unknown list is logged. Neither the grid nor the
                // clipboard changes.
                return;
            }
            if (Application.Current.MainWindow is not MainWindow mainWindow)
            {
                return;
            }
            SpotGroupViewSource.Source = LastResultViewModel.Spots.Values;
            mainWindow.ExperimentDataGrid.Focus();
            // The clipboard is replaced with this model's spot count followed by the unknown keys,
            // one per line.
            System.Windows.Clipboard.SetText($"Total Spot Count: {Spots.Count}{Environment.NewLine}{string.Join(Environment.NewLine, unknowns)}");
        }
        #endregion
    }
}
