/*
 * Screen-setup commands for a plate of sample spots, run from the UI. Names and compound
 * assignments come in from CSV files and can be shifted across the row/column grid.
 * Refractive-index calibrations are either fitted per spot from reference flow phases, copied from
 * another analysis file, or delegated to the data accessor. Spots whose drift is smooth and
 * typical are flagged as drift references and plotted. Every command reads and writes the shared
 * experimentData spot list and SampleFlowPhases, and most finish with RefreshData so the views
 * re-read the changed spots.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics;
using Microsoft.Win32;
using WeltaDor;
using WeltaDor.Chemistry;
using ScottPlot;
using ScottPlot.WPF;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;

namespace WelreDor
{
    public partial class SPRiExperimentDataModel : ObservableObject
    {
        /// <summary>
        /// Reads fall back to DmRIU while experimentData is null, and writes are ignored then. A
        /// real change raises notifications for the three boolean views as well, so bound radio
        /// buttons stay in step.
        /// </summary>
        public UnitMode UnitCalibrationMode
        {
            get => experimentData?.UnitCalibrationMode ?? UnitMode.dmRIU;
            set
            {
                if (value != UnitCalibrationMode && experimentData != null)
                {
                    experimentData.UnitCalibrationMode = value;
                    OnPropertyChanged(nameof(UnitCalibrationMode));
                    OnPropertyChanged(nameof(UnitCalibrationIsAU));
                    OnPropertyChanged(nameof(UnitCalibrationIsRU));
                    OnPropertyChanged(nameof(UnitCalibrationIsDmRIU));
                }
            }
        }

        /// <summary>
        /// Radio-button style binding: setting true selects AU, while setting false does nothing,
        /// because the button being checked sets the new mode instead.
        /// </summary>
        public bool UnitCalibrationIsAU
        {
            get => UnitCalibrationMode == UnitMode.AU;
            set
            {
                if (value)
                    UnitCalibrationMode = UnitMode.AU;
            }
        }

        public bool UnitCalibrationIsRU
        {
            get => UnitCalibrationMode == UnitMode.RU;
            set
            {
                if (value)
                    UnitCalibrationMode = UnitMode.RU;
            }
        }

        public bool UnitCalibrationIsDmRIU
        {
            get => UnitCalibrationMode == UnitMode.dmRIU;
            set
            {
                if (value)
                    UnitCalibrationMode = UnitMode.dmRIU;
            }
        }

        /// <summary>
        /// Packs the four calibration doubles into one string. Each double's 8 bytes encode as 12
        /// Base64 characters (including one padding character), so the string is always 48
        /// characters, in the byte order BitConverter uses on this machine.
        /// </summary>
        public string CalibrationParamsStr
        {
            get
            {
                var s = new StringBuilder();
                s.Append(Convert.ToBase64String(BitConverter.GetBytes(CalibrationParams.Item1)));
                s.Append(Convert.ToBase64String(BitConverter.GetBytes(CalibrationParams.Item2)));
                s.Append(Convert.ToBase64String(BitConverter.GetBytes(CalibrationParams.Item3)));
                s.Append(Convert.ToBase64String(BitConverter.GetBytes(CalibrationParams.Item4)));
                return s.ToString();
            }
            set
            {
                try
                {
                    // The setter expects exactly that 48-character layout and slices it into four
                    // 12-character chunks, each decoding back to 8 bytes. A short string or bad
                    // Base64 throws, the empty catch swallows it, and CalibrationParams keeps its
                    // previous value.
                    byte[] encodedBytes = new byte[32];
                    for (int i = 0; i < 4; i++)
                        Convert.FromBase64String(value.Substring(i * 12, 12)).CopyTo(encodedBytes, i * 8);
                    double d1 = BitConverter.ToDouble(encodedBytes, 0);
                    double d2 = BitConverter.ToDouble(encodedBytes, 8);
                    double d3 = BitConverter.ToDouble(encodedBytes, 16);
                    double d4 = BitConverter.ToDouble(encodedBytes, 24);
                    CalibrationParams = (d1, d2, d3, d4);
                }
                catch { }
            }
        }

        /// <summary>
        /// Applies a compound library file to the sample spots. A spot that already has a molecule
        /// is matched on that molecule's Cat, and a spot without one is matched on its name. The
        /// first library entry that matches supplies both the display name and the molecule, and
        /// unmatched spots stay as they were.
        /// </summary>
        [RelayCommand]
        private void ImportDrugsCsv()
        {
            try
            {
                var op = new OpenFileDialog()
                {
                    Filter = "*.drugs.csv|*.drugs.csv",
                    ShowReadOnly = true,
                    CheckFileExists = true
                };
                if (op.ShowDialog() == true)
                {
                    var presetDrugs = new Library();
                    presetDrugs.LoadFile(op.FileName);
                    foreach (var s in GetSampleSpots())
                    {
                        if (s.Molecule != null)
                        {
                            foreach (Molecule m in presetDrugs)
                            {
                                if (m.Cat == s.Molecule.Cat)
                                {
                                    s.Name = m.DisplayName;
                                    s.Molecule = m;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            foreach (Molecule m in presetDrugs)
                            {
                                if (m.Cat == s.Name)
                                {
                                    s.Name = m.DisplayName;
                                    s.Molecule = m;
                                    break;
                                }
                            }
                        }
                    }
                    // Any exception, from loading the file or from matching, ends in a generic
                    // error message. Spots updated before the failure keep their changes.
                    RefreshData();
                }
            }
            catch
            {
                MessageBox.Show("Import Error");
            }
        }

        [RelayCommand]
        private void ImportPlatesCsv()
        {
            try
            {
                var op = new OpenFileDialog()
                {
                    Filter = "*.plates.csv|*.plates.csv",
                    Multiselect = false,
                    CheckFileExists = true
                };

                if (op.ShowDialog() != true) return;
                var r = ArrayMapper.ReadArrayCSV(new StreamReader(op.FileName, Encoding.UTF8));
                // The reader's result is looked up by plate position. Cancel, or a null result,
                // changes no spot, but RefreshData still runs.
                var d = MessageBox.Show("Existing Name May Be Overwrite, Continue?\nYes: overwrite names and molecules\nNo: Append Names \nCancel: Do Not Change", "Overwrite Name?", MessageBoxButton.YesNoCancel);
                if (d == MessageBoxResult.Yes && r != null)
                {
                    foreach (var s in experimentData.SampleSpotList)
                    {
                        // A spot without a plate position is looked up under the empty string, and
                        // a null or missing entry leaves its name untouched.
                        if (r.TryGetValue(s.PlatePosition ?? "", out var ss)) if (ss != null) s.Name = ss;
                        // With Yes, the molecule is cleared on every spot, including spots that
                        // found no entry in the file.
                        s.Molecule = null;

                    }
                }
                else if (d == MessageBoxResult.No && r != null)
                {
                    foreach (var s in experimentData.SampleSpotList)
                    {
                        // With No, the entry is appended directly with no separator, so "A" plus
                        // "12" becomes "A12".
                        if (r.TryGetValue(s.PlatePosition ?? "", out var ss)) if (ss != null) s.Name += ss;
                    }

                }
                RefreshData();

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }


        /// <summary>
        /// Several name grids can be selected and are merged cell by cell with a space between
        /// them. The merged grid is then indexed as [row][column] by each spot's Row and Col.
        /// </summary>
        [RelayCommand]
        private void ImportNamesCsv()
        {
            try
            {
                var op = new OpenFileDialog()
                {
                    Filter = "*.names.csv|*.names.csv",
                    Multiselect = true,
                    CheckFileExists = false
                };
                if (op.ShowDialog() != true) return;
                List<List<string>> nameList = null;
                foreach (var file in op.FileNames)
                {
                    // The file-exists check is off, so names typed into the dialog pass through.
                    // This extension test is what filters the selection.
                    if (!file.EndsWith(".names.csv", StringComparison.OrdinalIgnoreCase)) continue;
                    var newList = ArrayMapper.ReadNameCSV(file);
                    // The first accepted file fixes the grid shape. A later file with fewer rows
                    // or columns throws here, and the outer catch reports it and stops the import
                    // before any name is written.
                    if (nameList == null) { nameList = newList; continue; }
                    for (var i = 0; i < nameList.Count; i++)
                    {
                        for (var j = 0; j < nameList[i].Count; j++)
                        {
                            nameList[i][j] += " " + newList[i][j];
                        }
                    }
                }
                if (nameList != null)
                {
                    var d = MessageBox.Show("Existing Name Will Be Overwrite, Continue?\nYes: overwrite names\nNo: prepend or append to existing names\nCancel: do not change names", "Overwrite Name?", MessageBoxButton.YesNoCancel);
                    if (d == MessageBoxResult.Yes)
                    {
                        foreach (var s in experimentData.SampleSpots)
                        {
                            // Spots outside the grid's bounds raise ArgumentOutOfRangeException
                            // and simply keep their current name.
                            try { s.Name = nameList[s.Row][s.Col]; }
                            catch (ArgumentOutOfRangeException) { }
                        }
                    }
                    else if (d == MessageBoxResult.No)
                    {
                        var d2 = MessageBox.Show("Yes: Prepend, No: Append, Cancel: Cancel", "Edit Type", MessageBoxButton.YesNoCancel);
                        if (d2 == MessageBoxResult.Yes)
                        {
                            foreach (var s in experimentData.SampleSpots)
                            {
                                try { s.Name = nameList[s.Row][s.Col] + s.Name; }
                                catch (ArgumentOutOfRangeException) { }
                            }
                        }
                        else if (d2 == MessageBoxResult.No)
                        {
                            foreach (var s in experimentData.SampleSpots)
                            {
                                try { s.Name += nameList[s.Row][s.Col]; }
                                catch (ArgumentOutOfRangeException) { }
                            }
                        }
                    }
                    RefreshData();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Shifts plate positions and names one step across the spot grid in the given direction,
        /// while spots keep their own Row and Col.
        /// </summary>
        [RelayCommand]
        void NameMove(string direction)
        {
            try
            {
                // The grid is sized from the largest RowPlusOne and ColPlusOne values, which must
                // exceed every Row and Col used to index it below. Grid cells that no spot fills
                // stay null, and those nulls are copied like any other value.
                var rows = experimentData.SampleSpotList.Select(s => s.RowPlusOne).Max();
                var cols = experimentData.SampleSpotList.Select(s => s.ColPlusOne).Max();
                var squares = new string[rows, cols];
                var names = new string[rows, cols];
                // A snapshot of every position and name is taken before anything moves. Reading
                // from the snapshot keeps each spot from picking up a value already shifted in
                // this same pass.
                foreach (var s in experimentData.SampleSpotList)
                {
                    squares[s.Row, s.Col] = s.PlatePosition;
                    names[s.Row, s.Col] = s.Name;
                }
                foreach (var s in experimentData.SampleSpotList)
                {
                    switch (direction)
                    {
                        case "up":
                            // With "up", each spot takes the values from the row below it, so the
                            // contents move up one row. With 8 rows, the spot at Row 7 has no
                            // source, because 7 + 1 is not less than 8, so it is emptied and named
                            // Undefined.
                            if (s.Row + 1 < rows)
                            {
                                s.PlatePosition = squares[s.Row + 1, s.Col];
                                s.Name = names[s.Row + 1, s.Col];
                            }
                            else
                            {
                                s.PlatePosition = "";
                                s.Name = "Undefined";
                            }
                            break;
                        case "down":
                            if (s.Row - 1 >= 0)
                            {
                                s.PlatePosition = squares[s.Row - 1, s.Col];
                                s.Name = names[s.Row - 1, s.Col];
                            }
                            else
                            {
                                s.PlatePosition = "";
                                s.Name = "Undefined";
                            }
                            break;
                        case "left":
                            if (s.Col + 1 < cols)
                            {
                                s.PlatePosition = squares[s.Row, s.Col + 1];
                                s.Name = names[s.Row, s.Col + 1];
                            }
                            else
                            {
                                s.PlatePosition = "";
                                s.Name = "Undefined";
                            }
                            break;
                        case "right":
                            if (s.Col - 1 >= 0)
                            {
                                s.PlatePosition = squares[s.Row, s.Col - 1];
                                s.Name = names[s.Row, s.Col - 1];
                            }
                            else
                            {
                                s.PlatePosition = "";
                                s.Name = "Undefined";
                            }
                            break;
                        // An unrecognised direction leaves every spot unchanged, though the
                        // refresh still runs.
                        default:
                            break;
                    }
                }
                RefreshData();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Turns glycerol phase names into concentrations and reference responses, and drops those
        /// phases from analysis.
        /// </summary>
        [RelayCommand]
        void ComputeRIUofGlycerol()
        {
            if (SampleFlowPhases == null) return;
            foreach (var p in SampleFlowPhases)
            {
                // The pattern accepts names such as "Glycerol 5%" or "glycerol12.5%". At least one
                // digit is required, and spaces may sit between the word and the number.
                var match = Regex.Match(p.Name, @"^[Gg]lycerol *(\d*\.?\d+)%$");
                if (match.Success)
                {
                    // Worked example: "Glycerol 5%" gives 5 × 10 = 50, then Concentration = 50 /
                    // 92.094 ≈ 0.543. Renaming the phase to plain "Glycerol" means a later run
                    // keeps this concentration instead of parsing the name again.
                    var percent = float.Parse(match.Groups[1].Value) * 10;
                    p.Concentration = percent / 92.094f;
                    p.Name = "Glycerol";
                }
                // Phases already named plain Glycerol are also handled here, using whatever
                // Concentration they carry. With 0.543, RelativeRU ≈ 0.543 × 10370 ≈ 5630.
                if (p.Name is "Glycerol" or "glycerol")
                {
                    p.RelativeRU = p.Concentration * 10370f;
                    p.ExcludeFromAnalysis = true;
                }
            }
        }

        /// <summary>
        /// Because AllowConcurrentExecutions is set, a second run can start while an earlier one is
        /// still fitting.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        Task IndependentGlycerolCalibration(CancellationToken ct)
        {
            ComputeRIUofGlycerol();
            // Every phase with a non-NaN RelativeRU becomes a reference, whether or not it is
            // glycerol. If there are none, the command returns without starting any work.
            List<SampleFlowPhase> refPhases = SampleFlowPhases?.Where(s => !float.IsNaN(s.RelativeRU)).ToList();
            if (refPhases == null || refPhases.Count == 0) return Task.CompletedTask;
            int workingOrder = CalibrationPolynomialOrder;
            // A negative configured order means automatic: quadratic with two or more references,
            // linear with one. One reference gives two points, including the zero point below, so
            // the line fits them exactly.
            if (workingOrder < 0) { workingOrder = refPhases.Count > 1 ? 2 : 1; }
            var progress = ProgressBarManager.InitProgress("Calibrating R.I.U.");
            // When the progress manager returns an invalid handle, no calibration runs.
            if (progress.IsValid)
            {
                IEnumerable<SampleSpotDisplayModel> spots = GetSampleSpots();
                progress.TotalValue = spots.Count();
                return Task.Run(() =>
                {
                    try
                    {
                        var processor = GetDataAccessor();
                        // Target values for the fit. S[0] stays 0 for the zero-RI point, and each
                        // reference adds RelativeRU / 100; the 5630 above becomes 56.3.
                        double[] S = new double[refPhases.Count + 1];
                        for (int si = 0; si < refPhases.Count; si++)
                            S[si + 1] = refPhases[si].RelativeRU / 100f;
                        foreach (var spot in spots)
                        {
                            (double[] raw, double[] _, double[] ru) = processor[spot, false, unitCorrection: UnitMode.AU];
                            double[] spotDn = new double[refPhases.Count + 1];
                            double[] sateliteDn = new double[refPhases.Count + 1];
                            {
                                // Zero RI
                                var ph = refPhases.Last();
                                // The zero level for both satellite and spot is the mean over the
                                // last reference phase's T3 to T4 window, offset by that phase's
                                // T0. Spots are read in AU so the fit maps raw units.
                                sateliteDn[0] = ru.Skip(ph.T0 + ph.T3).Take(ph.T4 - ph.T3).Average();
                                spotDn[0] = raw.Skip(ph.T0 + ph.T3).Take(ph.T4 - ph.T3).Average();
                            }
                            for (int phasei = 0; phasei < refPhases.Count; phasei++)
                            {
                                SampleFlowPhase ph = refPhases[phasei];
                                // Each phase's response is the mean of its T2 to TPeak window
                                // minus the mean of its T3 to T4 window. That difference is added
                                // to the zero level, so every point shares the same baseline as
                                // x[0].
                                double ext_right_ave = ru.Skip(ph.T0 + ph.T2).Take(ph.TPeak - ph.T2).Average();
                                double zero_right_ave = ru.Skip(ph.T0 + ph.T3).Take(ph.T4 - ph.T3).Average();
                                double ext_ave = raw.Skip(ph.T0 + ph.T2).Take(ph.TPeak - ph.T2).Average();
                                double zero_ave = raw.Skip(ph.T0 + ph.T3).Take(ph.T4 - ph.T3).Average();
                                sateliteDn[phasei + 1] = sateliteDn[0] + ext_right_ave - zero_right_ave;
                                spotDn[phasei + 1] = spotDn[0] + ext_ave - zero_ave;
                            }
                            // Fits measured signal (x) against reference value (y). The
                            // coefficient arrays are stored directly on each spot, and the
                            // progress handle is disposed in finally even if a spot fails.
                            spot.SatelliteUnitCorrectionIndexes = Fit.Polynomial(sateliteDn, S, workingOrder);
                            spot.SpotUnitCorrectionIndexes = Fit.Polynomial(spotDn, S, workingOrder);
                            progress.ProcessedValue++;
                        }

                    }
                    finally { progress.Dispose(); }
                });
            }
            else
            {
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Copies per-spot correction coefficients from another analysis file instead of fitting
        /// them.
        /// </summary>
        [RelayCommand]
        void ImportExternalGlycerolCalibration()
        {
            try
            {
                var op = new OpenFileDialog
                {
                    Filter = "*.sprianalysis|*.sprianalysis",
                    InitialDirectory = FileName
                };
                if (op.ShowDialog() == true)
                {
                    var ed = SpriExperiment.ReadData(op.FileName, true);
                    if (ed != null)
                    {
                        // The files are only cross-referenced when the largest Row and largest Col
                        // agree. Spots are then paired by equal Row and Col, and any spot with no
                        // counterpart keeps its current coefficients.
                        if (ed.SampleSpotList.Select(s => s.Row).Max() == experimentData.SampleSpotList.Select(s => s.Row).Max() &&
                            ed.SampleSpotList.Select(s => s.Col).Max() == experimentData.SampleSpotList.Select(s => s.Col).Max())
                        {
                            foreach (var s in ed.SampleSpotList)
                            {
                                foreach (var ss in experimentData.SampleSpotList)
                                {
                                    if (s.Row == ss.Row && s.Col == ss.Col)
                                    {
                                        // ToArray gives each spot its own copy of the coefficient
                                        // arrays.
                                        ss.SpotUnitCorrectionIndexes = s.SpotUnitCorrectionIndexes.ToArray();
                                        ss.SatelliteUnitCorrectionIndexes = s.SatelliteUnitCorrectionIndexes.ToArray();
                                    }
                                }
                            }
                            MessageBox.Show("Import Successful");
                            return;
                        }
                    }
                    // Reached when the file reads as null or the grid sizes differ. Exceptions are
                    // swallowed in silence, with no message at all.
                    MessageBox.Show("Calibration Cross-Referencing Failed");
                }
            }
            catch { }
        }

        /// <summary>
        /// Delegates the correction to the data accessor. CalibrationParams is still taken from the
        /// accessor when there are no flow phases, so it then reflects the accessor's current
        /// state.
        /// </summary>
        [RelayCommand]
        public void GlycerolCalibration()
        {
            var processor = GetDataAccessor();
            if (processor == null) return;
            if (SampleFlowPhases != null) processor.PerformUnitCorrection(SampleFlowPhases);
            CalibrationParams = processor.CalibrationParam;
        }

        /// <summary>
        /// Picks drift-reference spots. Each spot's normalised drift must rise steadily in every
        /// phase that moves at all, and its per-phase slopes must stay close to those of the other
        /// candidates.
        /// </summary>
        [RelayCommand]
        void SeekDriftReferences()
        {
            var plot = new Plot();
            var processor = GetDataAccessor();
            var passed = new List<(double[], List<double>, SampleSpotDisplayModel)>();
            foreach (var spt in SampleSpotGroups.SelectMany(g => g))
            {
                (_, double[] ofs, _) = processor[spt, correctDrift: true, unitCorrection: UnitMode.dmRIU];
                // Sums the trace into bins of 80 samples and drops any remainder. A 1000-sample
                // trace gives 12 bins, and its last 40 samples are ignored.
                double[] binArr = new double[ofs.Length / 80];
                for (int i = 0; i < binArr.Length * 80; i++) binArr[i / 80] += ofs[i];
                (double mean, double std) = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(binArr);
                // Flipping the sign of std when the first bin exceeds the last makes every
                // normalised series end higher than it starts. Falling and rising drifts are then
                // compared the same way.
                if (binArr[0] > binArr[^1]) std *= -1;
                for (int i = 0; i < binArr.Length; i++) { binArr[i] -= mean; binArr[i] /= std; }
                int uniformPhase = 0, varyPhase = 0;
                List<double> avetrend = new List<double>();
                foreach (var p in SampleFlowPhases)
                {
                    // Phase boundaries are divided by 80 to convert sample indices into bin
                    // indices.
                    double[] subA = binArr.Skip(p.T0 / 80).Take(p.TEnd / 80).ToArray();
                    double[] range = subA.Select((_, i) => (double)i).ToArray();
                    double slope = MathNet.Numerics.LinearRegression.SimpleRegression.Fit(range, subA).Item2;
                    avetrend.Add(slope);
                    // The slope is recorded for every phase before this test. A nearly flat phase
                    // (deviation under 0.05) counts as neither uniform nor varying.
                    if (MathNet.Numerics.Statistics.Statistics.StandardDeviation(subA) < 0.05d) continue;
                    if (MathNet.Numerics.Statistics.Correlation.Pearson(range, subA) > 0.95d)
                    {
                        uniformPhase++;
                    }
                    else
                    {
                        varyPhase++;
                    }
                }
                // Keeps only spots with at least one steadily trending phase (correlation above
                // 0.95) and no phase that moves irregularly.
                if (uniformPhase <= 0 || varyPhase > 0) continue;
                passed.Add((binArr, avetrend, spt));
            }

            // Iterative outlier removal. In each round, a spot whose slope in any phase lies
            // outside mean ± 2 standard deviations is dropped. Rounds repeat until none is
            // removed. If every slope is equal, std is 0 and nothing falls outside.
            int curcount;
            do
            {
                curcount = passed.Count;
                List<int> todel = new List<int>();
                if (passed.Count == 0) break;
                // Every candidate holds one slope per flow phase, so the first candidate's count
                // applies to all of them.
                int phaseCount = passed[0].Item2.Count;
                for (var phaseindex = 0; phaseindex < phaseCount; phaseindex++)
                {
                    (double mean, double std) = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(passed.Select(p => p.Item2[phaseindex]));
                    for (var groupindex = 0; groupindex < passed.Count; groupindex++)
                    {
                        if (passed[groupindex].Item2[phaseindex] > mean + 2 * std ||
                           passed[groupindex].Item2[phaseindex] < mean - 2 * std)
                        {
                            todel.Add(groupindex);
                        }
                    }
                }
                // Duplicates are removed because a spot can be an outlier in several phases.
                // Indices are then removed from highest to lowest, so earlier removals don't shift
                // the later ones.
                todel = todel.Distinct().ToList();
                todel.Sort();
                todel.Reverse();
                foreach (var i in todel)
                {
                    passed.RemoveAt(i);
                }
            } while (curcount != passed.Count);
            // Only survivors are flagged. This pass never clears the flag on other spots, so
            // earlier flags stay set.
            foreach (var thisbin in passed)
            {

                thisbin.Item3.UseForDriftCorrection = true;
                plot.Add.Signal(thisbin.Item1);
            }
            // The plot shows the binned, normalised series of the chosen spots.
            WpfPlotViewer.Launch(plot);
        }



    }
}
