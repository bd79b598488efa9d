/*
 * Backs the comparison document: the selected comparison result feeds a view source, and the
 * selected entry drives both the sample-info document's molecule display and a plot-refresh event.
 * Commands read the selected result to export cherry-pick CSVs, copy names to the clipboard, or
 * render one PNG per entry through MakePlot. The reference plate map and the name lookup table are
 * loaded from CSV into shared dictionaries. The plate map must be loaded before the separate-plate
 * export, which refuses to run while it is empty.
 */
using AvalonDock.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using OpenCvSharp;
using WeltaDor;
using WeltaDor.Plotter;
using WelreDor.DockingManagerUserControls.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Windows;
using System.Xml.Serialization;

namespace WelreDor.DockingManagerDataModels
{
    public partial class CompareReplicationLayoutDocument : LayoutDocument
    {
        /// <summary>
        /// Null assignments are ignored, so once a result is selected it can be replaced but never
        /// cleared through this setter; assigning the same instance again still re-raises the
        /// change notifications.
        /// </summary>
        [XmlIgnore]
        public ReplicationCompareResult SelectedCompareResult
        {
            get => selectedCompareResult;
            set
            {
                if (value != null)
                {
                    RaisePropertyChanging(nameof(SelectedCompareResult));
                    selectedCompareResult = value;
                    // The view source is repointed before PropertyChanged fires, so bound views
                    // see the new entries when they react.
                    this.SelectedCompareResultViewSource.Source = value;
                    RaisePropertyChanged(nameof(SelectedCompareResult));
                }
            }
        }

        [XmlIgnore]
        public ReplicationCompareEntry SelectedEntry { 
            get => selectedEntry;
            set
            {
                // The equality guard stops the sample-info panel from being reset and the plot
                // event from firing when the same entry is reselected.
                if (value != selectedEntry)
                {
                    RaisePropertyChanging(nameof(SelectedEntry));
                    selectedEntry = value;

                    // Only works when the document sits under an AnalyzerMasterLayoutRoot; the
                    // first SampleInfoLayoutDocument found there is cleared and then shows this
                    // entry's molecule, or none when the entry is null.
                    var master = this.Root as AnalyzerMasterLayoutRoot;
                    if (master != null)
                    {
                        var infp = master.Descendents().OfType<SampleInfoLayoutDocument>().FirstOrDefault();
                        if (infp != null)
                        {
                            infp.AllMolecules.Clear();
                            infp.DisplayMolecule = value?.Molecule;
                        }
                    }

                    // Listeners are told only about non-null entries, so clearing the selection
                    // leaves the last plot in place; the event receives the spots (Item1 of each
                    // result) plus the full result tuples.
                    if (SelectedEntryChanged!=null && value!=null)
                    {
                        SelectedEntryChanged(this, new RefreshPlotEventArgs(value.Results.Select(it => it.Item1)) { Results = value.Results });
                    }

                    RaisePropertyChanged(nameof(SelectedEntry));
                }
            }
        }

        public event EventHandler<RefreshPlotEventArgs> SelectedEntryChanged;

        public int ExportMinReplication
        {
            get => exportMinReplication;
            set
            {
                // Returning early on an equal value avoids raising change notifications when
                // nothing changed.
                if (value == exportMinReplication)
                {
                    return;
                }

                RaisePropertyChanging(nameof(ExportMinReplication));
                exportMinReplication = value;
                RaisePropertyChanged(nameof(ExportMinReplication));
            }
        }

        public int ExportMinUserRating
        {
            get => exportMinUserRating;
            set
            {
                // Same guard as ExportMinReplication: notifications are raised only for a real
                // change of the rating threshold.
                if (value == exportMinUserRating)
                {
                    return;
                }

                RaisePropertyChanging(nameof(ExportMinUserRating));
                exportMinUserRating = value;
                RaisePropertyChanged(nameof(ExportMinUserRating));
            }
        }

        public ReproducabilityResultEntry SelectedReproducabilityResultEntry { get; set; }

        [RelayCommand]
        private void PlotSelectedReproducibility()
        {
            // Plots the first experiment's values against the second's as a scatter in a separate
            // viewer window; nothing happens while no entry is selected.
            if (SelectedReproducabilityResultEntry != null)
            {
                var pl = new ScottPlot.Plot();
                pl.Add.ScatterPoints(SelectedReproducabilityResultEntry.exp1Data, SelectedReproducabilityResultEntry.exp2Data);
                ScottPlot.WPF.WpfPlotViewer.Launch(pl);
            }
        }

        /// <summary>
        /// Builds a DrawingML text run in Arial for both Latin and complex-script text, tagged
        /// en-GB. The default fontSize of -1 leaves FontSize unset so the run inherits its size;
        /// any other value is used as given, in hundredths of a point as DrawingML defines.
        /// </summary>
        static DocumentFormat.OpenXml.Drawing.Run MakeTextRun(string text, int fontSize = -1)
        {
            return new DocumentFormat.OpenXml.Drawing.Run(
                    new RunProperties(
                        new LatinFont() { Typeface = "Arial", Panose = "020B0604020202020204", PitchFamily = 34, CharacterSet = 0 },
                        new ComplexScriptFont() { Typeface = "Arial", Panose = "020B0604020202020204", PitchFamily = 34, CharacterSet = 0 }
                    )
                    {
                        Language = "en-GB",
                        Dirty = false,
                        FontSize = fontSize == -1 ? null : fontSize
                    },
                    new Text(text)
                );
        }

        private List<ReplicationCompareResult> PrepareExportData()
        {
            // With no selection an empty list is returned rather than null, so callers can
            // enumerate the result without a check.
            if (SelectedCompareResult == null)
            {
                return new List<ReplicationCompareResult>();
            }

            // Builds a filtered copy of the selected result with the same SampleName and
            // ComparedFrom sources but only entries whose UserMarkRating is at least
            // ExportMinUserRating; each kept name is also added to AllPassedNames. With a
            // threshold of 2 and ratings 1, 2 and 3, the last two entries are kept.
            var filteredGroups = new List<ReplicationCompareResult>() { SelectedCompareResult }
                .Select((s) =>
                {
                    var gp = new ReplicationCompareResult() { SampleName = s.SampleName };
                    foreach (var pl in s.ComparedFrom)
                    {
                        gp.ComparedFrom.Add(pl);
                    }
                    foreach (var entry in s)
                    {
                        if (entry.UserMarkRating >= ExportMinUserRating)
                        {
                            gp.Add(entry);
                            gp.AllPassedNames.Add(entry.Name);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    return gp;
                }).ToList();

            return filteredGroups;
        }

        /// <summary>
        /// Draws all spots onto one canvas, one pass per group of entries that share a phase
        /// sequence (grouped by default equality of Item4). Each group takes its data accessor and
        /// display name from its first item's experiment.
        /// </summary>
        public static void MakePlot(ScottPlot.Plot canvas, IEnumerable<(SampleSpotDisplayModel, SampleSpotKineticsBase, SPRiExperimentDataModel, IEnumerable<SampleFlowPhase>)> plotData,bool overlayPhases=true)
        {
            var kineticsData = new List<(string, string,double[], double[], double[], double[])>();

            int colorOffset = 0;
            var groupedPlots = plotData.GroupBy(s => s.Item4).ToList();

            var isfirst = true;
            foreach (var group in groupedPlots)
            {
                var firstPlotData = group.First();

                var dataAccessor = firstPlotData.Item3.GetDataAccessor();

                var plottingPhases = group.First().Item4.ToList();

                
                // mint is the earliest phase start and maxt the largest phase end (T0 + TReBase).
                // With phases (T0 10, TReBase 50) and (T0 20, TReBase 40), mint is 10 and maxt is
                // 60.
                int mint=plottingPhases.Min(s => s.T0);
                int maxt = plottingPhases.Max(s => s.T0 + s.TReBase);
                // Picks the first fitted kinetics whose fitting phases start no later than mint
                // and end no earlier than maxt; fittingGroup stays null when none covers that
                // span.
                var fittingGroup = firstPlotData.Item3.FittedKinetics.Where(s =>
                {
                    var fstPhase=s.FittingPhases.First();
                    var lstPhase = s.FittingPhases.Last();
                    return fstPhase.T0 <= mint && !(lstPhase.T0 + lstPhase.TReBase < maxt);
                }).FirstOrDefault();

                // The incremented color offset gives each group its own starting color, and only
                // the first group draws multi-level time-point markers, so markers are not
                // repeated for overlaid groups.
                var plottingOptions = new PlottingOptions()
                {
                    ColorInitID = colorOffset++,
                    TimePointMarkerLevel = isfirst?PlottingOptions.MarkerLevel.Multi:PlottingOptions.MarkerLevel.None,
                    OverlayPhases = overlayPhases,
                    LegendPosition = ScottPlot.Alignment.UpperRight,
                    AdditionalData = ScottPlot.Alignment.LowerRight,
                    ScaleToTEnd=true                    
                };

                if (group == groupedPlots.Last())
                {
                    plottingOptions.NumberOfCurveLimit = int.MaxValue;
                }

                isfirst = false;

                var spots = group.Select(it => it.Item1).ToList();

                canvas.NRefreshPlot(dataAccessor, spots, plottingPhases, fittingGroup, plottingOptions, $" {firstPlotData.Item3.DisplayName}");

                // The label is chosen per group and overwritten on each pass, so the last group
                // decides it: "100RU" only when every spot in that group has more than one
                // satellite correction index, otherwise "AU".
                if (group.All(s=>s.Item1.SatelliteUnitCorrectionIndexes.Length>1))
                {
                    canvas.YLabel("Binding Signal (100RU)");
                }
                else
                {
                    canvas.YLabel("Binding Signal (AU)");
                }

                // A fixed pixel padding keeps the data area in the same place whatever the tick
                // label widths, so exported images line up.
                canvas.Layout.Fixed(new ScottPlot.PixelPadding(60, 4, 30, 40));
            }
        }


        [RelayCommand]
        private void LoadReferencePlate()
        {
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.Filter = ("*.plates.csv|*.plates.csv");
                // Only files matching *.plates.csv are offered; the parsed map replaces
                // ReferencePlateInfo.
                if (ofd.ShowDialog() == true)
                {
                    using (StreamReader sr = new StreamReader(ofd.FileName))
                    {
                        var plateInfo = ArrayMapper.ReadArrayCSV(sr);
                        // A null parse leaves the previously loaded plate map in place after the
                        // message.
                        if (plateInfo == null)
                        {
                            MessageBox.Show("Reference Plate Import Error");
                            return;
                        }

                        ReferencePlateInfo = plateInfo;
                    }
                }
            }
            catch
            {
                // Any exception empties the plate map, which later makes the separate-plate export
                // refuse to run.
                ReferencePlateInfo = new Dictionary<string, string>();
                MessageBox.Show("Import Failed");
            }
        }

        [RelayCommand]
        private void ExportCherryPickingListWithSeperatePlate()
        {
            try
            {
                if (SelectedCompareResult == null)
                {
                    MessageBox.Show("No Data Selected for Cherry Picking Export.");
                    return;
                }

                // The plate map is required because positions here come from it, not from the
                // measured spots.
                if (ReferencePlateInfo.Count == 0)
                {
                    MessageBox.Show("No Reference Plate Data");
                    return;
                }

                var ofd2 = new Microsoft.Win32.SaveFileDialog();
                ofd2.Filter = ("*.csv|*.csv");
                ofd2.OverwritePrompt = true;
                ofd2.FileName = "CherryPickList";

                if (ofd2.ShowDialog() == true)
                {
                    // The existing file is deleted so the writer starts from an empty file.
                    if (File.Exists(ofd2.FileName))
                    {
                        File.Delete(ofd2.FileName);
                    }

                    using StreamWriter sw = new StreamWriter(ofd2.FileName, false, Encoding.UTF8);
                    sw.WriteLine("Position,Name,CAS,Cat,HitCount,Structure");

                    foreach (var entry in SelectedCompareResult)
                    {
                        string position = "";

                        var molecule = entry.Molecule;

                        // Scans every plate position and keeps the last one whose stored value
                        // equals the molecule's Cat or the entry name; with no match the position
                        // column is left empty.
                        foreach (var pair in ReferencePlateInfo)
                        {
                            if (pair.Value == entry.Molecule?.Cat || pair.Value == entry.Name)
                            {
                                position = pair.Key;
                            }
                        }
                        var cas = molecule?.CAS;
                        var cat = molecule?.Cat;

                        // Only the first comma-separated CAS and Cat values are kept, so a value
                        // such as "A,B" becomes "A" and does not split into extra CSV columns.
                        if (cas != null && cas.Contains(','))
                        {
                            cas = cas.Split(',').First();
                        }

                        if (cat != null && cat.Contains(','))
                        {
                            cat = cat.Split(',').First();
                        }

                        // HitCount is the number of results recorded for the entry.
                        sw.WriteLine($"{position},{entry.Name},{cas},{cat},{entry.Results.Count()},{entry.StructureGroup}");
                    }
                }
            }
            catch
            {
                MessageBox.Show("Export Failed");
            }
        }

        [RelayCommand]
        private void CopyCherryPickedSamples()
        {
            if (this.SelectedCompareResult == null)
            {
                return;
            }

            // Copies only entry names, one per line, in the selected result's order.
            var sb = new System.Text.StringBuilder();

            foreach (var entry in this.SelectedCompareResult)
            {
                // The first result must exist, since First() is called on Results here.
                var position = entry.Results.First().Item1.PlatePosition;

                var molecule = entry.Molecule;
                var cas = molecule?.CAS;
                var cat = molecule?.Cat;

                if (cas != null && cas.Contains(','))
                {
                    cas = cas.Split(',').First();
                }

                if (cat != null && cat.Contains(','))
                {
                    cat = cat.Split(',').First();
                }

                sb.AppendLine(entry.Name);
            }

            // The clipboard receives the whole list at once; an empty result gives an empty
            // string.
            Clipboard.SetText(sb.ToString());
        }

        [RelayCommand]
        private void ExportCherryPickingList()
        {
            if (SelectedCompareResult == null)
            {
                MessageBox.Show("No Data Selected for Cherry Picking Export.");
                return;
            }

            var ofd2 = new Microsoft.Win32.SaveFileDialog();
            ofd2.Filter = ("*.csv|*.csv");
            ofd2.OverwritePrompt = true;
            ofd2.FileName = "CherryPickList";

            if (ofd2.ShowDialog() == true)
            {
                try
                {
                    if (File.Exists(ofd2.FileName))
                    {
                        File.Delete(ofd2.FileName);
                    }

                    using StreamWriter sw = new StreamWriter(ofd2.FileName, false, Encoding.UTF8);
                    sw.WriteLine("Position,Name,CAS,Cat,HitCount,Structure");

                    foreach (var entry in SelectedCompareResult)
                    {
                        // Unlike the separate-plate export, the position is taken from the plate
                        // position of the entry's first measured spot, so every entry needs at
                        // least one result.
                        var position = entry.Results.First().Item1.PlatePosition;

                        var molecule = entry.Molecule;

                        var cas = molecule?.CAS;
                        var cat = molecule?.Cat;

                        // Keeps only the first value of a multi-valued CAS or Cat, as in the
                        // separate-plate export.
                        if (cas!=null && cas.Contains(','))
                        {
                            cas = cas.Split(',').First();
                        }

                        if (cat != null && cat.Contains(','))
                        {
                            cat = cat.Split(',').First();
                        }

                        sw.WriteLine($"{position},{entry.Name},{cas},{cat},{entry.Results.Count()},{entry.StructureGroup}");
                    }
                }
                catch
                {
                    MessageBox.Show("Export Failed");
                }
            }
        }

        [RelayCommand]
        private void ExportAllDataImages()
        {
            if (SelectedCompareResult == null)
            {
                MessageBox.Show("No Data Selected for Image Export.");
                return;
            }

            var ofd2 = new Microsoft.Win32.SaveFileDialog();
            ofd2.Filter = ("Zip File|*.zip");
            ofd2.OverwritePrompt = true;
            ofd2.FileName = "CompareExportImages";

            // The chosen path, despite the zip filter, is used as a folder name: any file or
            // folder already there is removed and a new directory is created for the images.
            if (ofd2.ShowDialog() == true)
            {
                if (File.Exists(ofd2.FileName))
                {
                    File.Delete(ofd2.FileName);
                }

                if (Directory.Exists(ofd2.FileName))
                {
                    Directory.Delete(ofd2.FileName, true);
                }

                var dirInfo=Directory.CreateDirectory(ofd2.FileName);

                foreach (var entry in SelectedCompareResult)
                {
                    if (entry.Results != null)
                    {
                        var plot = new ScottPlot.Plot();
                        // Each entry with results gets its own plot built through MakePlot with
                        // the default phase overlay.
                        MakePlot(plot,entry.Results);
                        var limit = plot.Axes.GetDataLimits();
                        // The lower Y limit is clamped at zero, so negative signal is hidden while
                        // positive data keeps its range.
                        plot.Axes.SetLimits(limit.Left, limit.Right, Math.Max(limit.Bottom, 0), limit.Top);
                        var limits = plot.Axes.GetLimits();
                        var plotHeight = limits.YRange.Length;
                        var plotWidth = limits.XRange.Length;

                        // Adds 10% of the width on each side, 5% of the height below and 10%
                        // above. With X from 0 to 100 and Y from 0 to 50, the view becomes -10 to
                        // 110 by -2.5 to 55.
                        plot.Axes.SetLimits(limits.Left - plotWidth * 0.1, limits.Right + plotWidth * 0.1, limits.Bottom - plotHeight * 0.05, limits.Top + plotHeight * 0.1);


                        ScottPlot.Image mie = null;
                        if (entry.Molecule != null)
                        {
                            mie = new ScottPlot.Image(entry.Molecule.SavePNGBytes);
                            // Scales the structure image so its longer side becomes 300.
                            var factor = (float)300 / Math.Max(mie.Width, mie.Height);
                            // The structure is anchored a quarter of the way in from the left and
                            // a quarter down from the top of the unpadded limits: with X 0 to 100
                            // and Y 0 to 50, that is (25, 37.5).
                            plot.Add.ImageMarker(new ScottPlot.Coordinates((limits.Left * 3 + limits.Right) / 4, (limits.Top * 3 + limits.Bottom) / 4), mie, factor);
                        }

                        // Each image is named after its entry, so entries sharing a name overwrite
                        // one another.
                        var filePath = System.IO.Path.Combine(dirInfo.FullName, entry.Name + ".png");

                        // Every image is saved at a fixed 960 by 720 pixels.
                        plot.SavePng(filePath, 960, 720);
                        mie?.Dispose();

                    }
                }

                // Opens the output folder in Explorer once all images are written.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = "explorer.exe",
                    Arguments = ofd2.FileName + "\\",
                    UseShellExecute = false,
                });
            }
        }


        [RelayCommand]
        private void LoadNamesLookupTable()
        {
            try
            {
                var ofd2 = new Microsoft.Win32.OpenFileDialog();
                ofd2.Filter = ("*.csv|*.csv");
                if (ofd2.ShowDialog() == true)
                {
                    using (StreamReader sr = new StreamReader(ofd2.FileName))
                    {
                        // The table is cleared before reading, so an error partway through leaves
                        // only the rows read before it.
                        ExportNameLookupTable.Clear();

                        while (!sr.EndOfStream)
                        {
                            var line = sr.ReadLine();
                            if (line != null)
                            {
                                // Splits each line at its first comma only: "A1,foo,bar" gives the
                                // key "A1" and the value "foo,bar". Lines without a comma are
                                // skipped.
                                var firstComma = line.IndexOf(',');
                                if (firstComma < 0)
                                {
                                    continue;
                                }

                                // On a duplicate key the first occurrence in the file is kept and
                                // later ones are ignored.
                                if (!ExportNameLookupTable.ContainsKey(line.Substring(0, firstComma)))
                                {
                                    ExportNameLookupTable.Add(line.Substring(0, firstComma), line.Substring(firstComma + 1, line.Length - firstComma - 1));
                                }
                                
                            }
                        }
                    }
                }
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }
    }
}
