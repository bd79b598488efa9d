/*
 * Command handlers of the experiment view model that edit the loaded SPR imaging experiment and
 * keep its grid and plots current. Spots sharing a name form one group. Most commands change spot
 * names, ratings, visibility or flow phases, then call RefreshData, which rebuilds the groups from
 * the spots marked valid and raises notifications on the UI thread. Flow phases come from the
 * experiment, from an instrument log or from cloning selected phases into one kinetic titration
 * series. GAL layout files map spot row and column to plate positions. ShowCurved builds a
 * standalone plot of baseline-corrected curves for chosen spots.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NumSharp.Utilities;
using WeltaDor;
using WeltaDor.Chemistry;
using WelreDor.DockingManagerWindows;
using MaterialDesignThemes.Wpf;
using MathNet.Numerics.Statistics;
using ScottPlot.WPF;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using ScottPlot;
using System.Security.Cryptography;
using WelreDor.BindingModels;

namespace WelreDor
{
    public partial class SPRiExperimentDataModel : ObservableObject
    {
        [RelayCommand]
        public void RefreshData()
        {
            // Dispatcher.Invoke runs the body on the UI thread, so commands and background callers
            // can both use this before the bound collections change.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Any exception, for example when no experiment is loaded and SampleFlowPhases is
                // null, is swallowed, leaving the view as far as it got.
                try
                {
                    OnPropertyChanged(nameof(CurveFittingModel));
                    if (experimentData != null)
                    {
                        // Grouping by Name means renaming spots to an existing name merges them
                        // into that group here; spots not marked UserMarkValid drop out of every
                        // group.
                        SampleSpotGroups.Clear();
                        foreach (var g in from s in experimentData.SampleSpots where s.UserMarkValid group s by s.Name)
                        {
                            SampleSpotGroups.Add(new SpotGroup(g));
                        }
                        SpotGroupViewSource.Source = SampleSpotGroups;
                    }
                    dataLoaded?.Invoke();
                    // One cell per group and phase: for example 12 groups and 5 phases give 60.
                    TotalCount = SampleSpotGroups.Count * SampleFlowPhases.Count;
                    // Each mode is set to empty and then back to its saved value, so it is
                    // assigned twice with a change each time and ends up unchanged.
                    var major = ValueModeMajor;
                    var minor = ValueModeMinor;
                    ValueModeMajor = "";
                    ValueModeMinor = "";
                    ValueModeMajor = major;
                    ValueModeMinor = minor;
                }
                catch { }
            }));
        }
        public SpriExperiment GetExperiment()
        {
            return experimentData;
        }
        /// <summary>
        /// Null when no experiment is loaded; callers here use it without a check, except
        /// LoadTimeFromInstrumentLog.
        /// </summary>
        public ObservableCollection<SampleFlowPhase> SampleFlowPhases => experimentData?.SampleFlowPhases;
        /// <summary>
        /// Reads and writes straight through to the experiment, so it needs a loaded experiment.
        /// </summary>
        public ObservableCollection<FittingResultGroup> FittedKinetics { get => experimentData.FittingResults; set => experimentData.FittingResults = value; }

        /// <summary>
        /// Each phase gets one palette colour, indexed from 0 up, and a legend entry on its first
        /// spot only. Each curve is the spot's reflectance from T0 to T0 + TReBase, minus its own
        /// baseline average.
        /// </summary>
        public WpfPlot ShowCurved(IEnumerable<SampleSpot> spots, SampleFlowPhase selectedPhase)
        {
            if (experimentData.DataAccessor == null)
                return null;
            WpfPlot plt = new WpfPlot();
            int colorIndex = 0;
            var colorSchema = new ScottPlot.Palettes.Category20();
            foreach (var ph in SampleFlowPhases)
            {
                var color = colorSchema.GetColor(colorIndex++);
                bool firstLegend = false;
                foreach (var s in spots)
                {
                    // Phase times are offsets from T0, so the slice covers T0 up to T0 + TReBase
                    // in the reflectance series.
                    var top = experimentData.DataAccessor[s, true, true].OriginalReadOuts.Slice(ph.T0, ph.T0 + ph.TReBase);
                    double avgBaseSignal = 0;
                    // Baseline is the middle third of the pre-injection span. With TStart = 30 the
                    // loop averages indices 10 to 19 and divides by 10. With TStart = 31 integer
                    // division gives the same 10 to 19.
                    for (int i = ph.TStart / 3; i < ph.TStart / 3 * 2; i++)
                    {
                        avgBaseSignal += top[i];
                    }
                    avgBaseSignal /= ph.TStart / 3;
                    for (int i = 0; i < top.Length; i++)
                        top[i] -= avgBaseSignal;
                    // Period 8 places the samples 8 units apart on the x axis.
                    var curve = plt.Plot.Add.SignalConst(top, 8, color);
                    // firstLegend turns true after the first spot, so later spots of the same
                    // phase add no duplicate legend entry.
                    curve.LegendText = firstLegend ? null : ph.Legend;
                    firstLegend = true;
                }
            }
            plt.Plot.Legend.IsVisible = true;
            plt.Refresh();
            return plt;
        }
        [RelayCommand]
        void CopyCAS(object obj)
        {
            try
            {
                // Takes the first selected cell whose row group has a molecule on its first spot,
                // copies only that molecule's CAS and stops.
                if (obj is IList<DataGridCellInfo> cells)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var c in cells)
                    {
                        var m = (c.Item as IGrouping<string, SampleSpotDisplayModel>)?.FirstOrDefault()?.Molecule;
                        if (m != null)
                        {
                            Clipboard.SetText(m.CAS);
                            return;
                        }
                    }
                }
            }
            catch { }
        }
        [RelayCommand]
        void CopyCellDetail(object obj)
        {
            try
            {
                if (obj is IList<DataGridCellInfo> dg)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var d in dg)
                    {
                        // Only cells whose column header is a flow phase contribute. Each gives
                        // one line of its tooltip text, so several selected cells paste as several
                        // lines.
                        if (d.Item is IGrouping<string, SampleSpotDisplayModel> spotGroupS && d.Column.Header is SampleFlowPhase ph)
                        {
                            sb.AppendLine(ExperimentDataGridIndexer.ToolTipMessage(spotGroupS, ph));
                        }
                    }
                    Clipboard.SetText(sb.ToString());
                }
            }
            catch { }

        }
        /// <summary>
        /// Builds a modal text prompt in code. OK, or Enter through IsDefault, returns the text.
        /// Cancel, Escape through IsCancel, or closing the window returns null.
        /// </summary>
        string? StringDialog(string title = "Text Input", string initText = "")
        {
            TextBox tbStringDialog = new TextBox() { Width = 280, Text = initText, FontSize = 18, TextAlignment = TextAlignment.Center };

            StackPanel spTitleDialog = new StackPanel() { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(10) };
            Window dialog = new Window { Title = title, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, VerticalAlignment = System.Windows.VerticalAlignment.Center, WindowStartupLocation = WindowStartupLocation.CenterScreen, Height = 200, Content = spTitleDialog };
            Button okDialog = new Button() { Content = "OK", IsDefault = true, Style = null, Width = 80, Margin = new Thickness(10) };
            // Setting DialogResult to true is what makes ShowDialog return true, which decides
            // between the text and null.
            okDialog.Click += (s, e) => { dialog.DialogResult = true; dialog.Close(); };
            spTitleDialog.Children.Add(tbStringDialog);
            StackPanel spButtons = new StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            spButtons.Children.Add(okDialog);
            spButtons.Children.Add(new Button() { Content = "Cancel", IsCancel = true, Style = null, Width = 80, Margin = new Thickness(10) });
            spTitleDialog.Children.Add(spButtons);
            return dialog.ShowDialog() == true ? tbStringDialog.Text : null;
        }
        [RelayCommand]
        void Rename(object ob)
        {
            // Every spot in the group gets the new name. If it equals another group's name, the
            // two groups merge on refresh. RefreshData runs even when the prompt is cancelled.
            if (ob is IGrouping<string, SampleSpot> g)
            {
                var ret = StringDialog("Rename Spot Group: " + g.Key, g.Key);
                if (ret != null)
                {
                    foreach (var s in g)
                    {
                        s.Name = ret;
                    }
                }
                RefreshData();
            }
        }
        [RelayCommand]
        void RemovePrefix(object ob)
        {
            // A cancelled prompt passes null, TryParse fails and nothing changes.
            if (int.TryParse(StringDialog("Length of Prefix:", "3"), out int l))
            {
                if (ob is IList<DataGridCellInfo> dg)
                {
                    // Several cells in one row share the same group, so rows are made distinct
                    // first. The flattened spots are made distinct again, so each spot is trimmed
                    // once: "ABC123" with length 3 becomes "123".
                    foreach (var d in dg.Select(s => s.Item).Distinct().SelectMany(s => (IGrouping<string, SampleSpot>)s).Distinct().ToList())
                    {
                        d.Name = d.Name.Substring(Math.Min(l, d.Name.Length));
                    }
                    RefreshData();
                }
            }
        }
        [RelayCommand]
        void RemovePostfix(object ob)
        {
            if (int.TryParse(StringDialog("Length of Postfix:", "3"), out int l))
            {
                if (ob is IList<DataGridCellInfo> dg)
                {
                    foreach (var d in dg.Select(s => s.Item).Distinct().SelectMany(s => (IGrouping<string, SampleSpot>)s).Distinct().ToList())
                    {
                        // Cuts the last l characters: "ABC123" with length 3 becomes "ABC".
                        d.Name = d.Name.Substring(0, Math.Max(0, d.Name.Length - l));
                    }
                    RefreshData();
                }
            }
        }
        [RelayCommand]
        void ExcludeFromAnalysis(object? obj)
        {
            if (obj == null)
                return;
            // Phases and fitting groups toggle their exclusion flag. A spot group is only ever set
            // to rating -1, never toggled back, and only this branch refreshes the grid.
            if (obj is SampleFlowPhase ph)
            {
                ph.ExcludeFromAnalysis = !ph.ExcludeFromAnalysis;
                return;
            }
            if (obj is IGrouping<string, SampleSpot> spotGroup)
            {
                foreach (var s in spotGroup)
                {
                    s.UserMarkRating = -1;
                }
                RefreshData();
                return;
            }
            if (obj is FittingResultGroup fittingGroup)
            {
                fittingGroup.ExcludedFromAnalysis = !fittingGroup.ExcludedFromAnalysis;
                return;
            }
        }
        [RelayCommand]
        void ExcludeOutliersFromAnalysis(object? obj)
        {
            if (obj == null)
                return;
            // Iterative 3-sigma filter over each active phase's association readout. Mean and
            // sample standard deviation are computed over spots not yet flagged. Every spot,
            // flagged or not, is then tested. Passes repeat until one adds nothing, and since the
            // set only grows the loop ends.
            if (obj is IGrouping<string, SampleSpot> spotGroup)
            {
                var toRemove = new HashSet<SampleSpot>();
                int lastCount = -1;
                while (toRemove.Count != lastCount)
                {
                    lastCount = toRemove.Count;
                    foreach (var ph in SampleFlowPhases)
                    {
                        if (ph.AssosiatedFilterResults == null || ph.ExcludeFromAnalysis)
                            continue;
                        // Worked case: ten readouts of 10 and one of 50 give mean 13.64 and SD
                        // 12.06. 50 is 36.36 from the mean, just past 3 × 12.06 = 36.19, so it is
                        // flagged. With ten or fewer spots no value can ever exceed 3 sample SDs,
                        // so small groups never yield outliers.
                        var (mean, sd) = spotGroup.Where(s => !toRemove.Contains(s)).Select(s => ph.AssosiatedFilterResults[s.Row][s.Col].AssosiationReadOut).MeanStandardDeviation();
                        foreach (var s in spotGroup)
                        {
                            var val = ph.AssosiatedFilterResults![s.Row][s.Col].AssosiationReadOut;
                            if (Math.Abs(val - mean) > sd * 3)
                            {
                                toRemove.Add(s);
                            }
                        }
                    }
                }
                foreach (var s in toRemove)
                {
                    // The suffix gives flagged spots a new name, so on refresh they leave the
                    // original group and form their own.
                    s.Name = s.Name + "_Outliers";
                    s.UserMarkRating = -1;
                }
                RefreshData();
                return;
            }
        }
        [RelayCommand]
        void DeleteData(object? objToDelete)
        {
            // Nothing is removed unless the user confirms. Other object types are ignored, but the
            // grid still refreshes.
            if (MessageBox.Show("Delete Analysis? This is irreversible.", "Delete Analysis", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                if (objToDelete is FittingResultGroup fg)
                {
                    FittedKinetics.Remove(fg);
                }
                else if (objToDelete is SampleFlowPhase ph)
                {
                    experimentData?.SampleFlowPhases?.Remove(ph);
                }
                RefreshData();
            }
        }
        [RelayCommand]
        void ShowHidden()
        {
            foreach (var s in experimentData.SampleSpots)
            {
                // Marks every spot valid again, so the refresh lists all of them, including those
                // excluded earlier.
                s.UserMarkValid = true;
            }
            RefreshData();
        }
        [RelayCommand]
        void ArrangeAsKineticTitration()
        {
            // Only non-titration phases still in analysis are taken, ordered by start time. At
            // least one is needed, since First throws on an empty list.
            var selectedPhases = SampleFlowPhases.Where(s => !s.IsKineticTitration && !s.ExcludeFromAnalysis).OrderBy(s => s.T0).ToList();
            if (selectedPhases.Count == 0)
                return;
            foreach (var ph in selectedPhases)
            {
                // The originals leave analysis, so only the new series is analysed. A second run
                // finds none to select, because originals are excluded and clones are flagged as
                // titration.
                ph.ExcludeFromAnalysis = true;
            }
            var ph1 = selectedPhases.First();
            var ph2 = selectedPhases.Last();
            foreach (var ph in selectedPhases)
            {
                // Each clone starts at the first phase's T0, shares the last phase's end times and
                // keeps its own injection times moved relative to that common start.
                var newPh = ph.Clone("");
                newPh.Name = "KT " + newPh.Name;
                newPh.ExcludeFromAnalysis = false;
                newPh.IsKineticTitration = true;
                newPh.T0 = ph1.T0;

                // Example: ph1.T0 = 100, ph2.T0 = 400, ph2.TFin = 150 gives TFin = 400 + 150 - 100
                // = 450.
                newPh.TFin = ph2.T0 + ph2.TFin - ph1.T0;
                newPh.TReBase = ph2.T0 + ph2.TReBase - ph1.T0;
                newPh.TEnd = ph2.T0 + ph2.TEnd - ph1.T0;

                // Example: a middle phase with T0 = 250 and T1 = 20 gets T1 = 250 + 20 - 100 =
                // 170.
                newPh.T4 = ph.T0 + ph.T4 - ph1.T0;
                newPh.T3 = ph.T0 + ph.T3 - ph1.T0;
                newPh.TPeak = ph.T0 + ph.TPeak - ph1.T0;
                newPh.T2 = ph.T0 + ph.T2 - ph1.T0;
                newPh.T1 = ph.T0 + ph.T1 - ph1.T0;

                // The baseline span of the first phase is used for all clones, so all share the
                // same baseline.
                newPh.TStart = ph1.TStart;
                experimentData.SampleFlowPhases.Add(newPh);
            }
            RefreshData();
        }
        [RelayCommand]
        void EditPhases()
        {
            new WdEditPhase() { DataContext = experimentData?.SampleFlowPhases }.ShowDialog();
        }
        (string, int, int, int, int, int, int) ReadTimeLine(string l)
        {
            // Groups 1 to 7 give the name and six integers. A line that fails to match yields an
            // empty name with -1 for each time, and that entry is still added by the caller.
            var match = TimelineRegex.Match(l);
            if (match.Success)
            {
                return new(match.Groups[1].Value, int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value), int.Parse(match.Groups[4].Value), int.Parse(match.Groups[5].Value), int.Parse(match.Groups[6].Value), int.Parse(match.Groups[7].Value));
            }
            return new(string.Empty, -1, -1, -1, -1, -1, -1);
        }
        [RelayCommand]
        void LoadTimeFromInstrumentLog()
        {
            try
            {
                OpenFileDialog dialog = new OpenFileDialog { Filter = "*|*" };
                List<List<(string, int, int, int, int, int, int)>> times = new List<List<(string, int, int, int, int, int, int)>>();
                if (dialog.ShowDialog() == true)
                {
                    // The code pages provider must be registered on .NET before GB2312 can be
                    // requested.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    Encoding.GetEncodings();
                    using var sr = new StreamReader(dialog.FileName, Encoding.GetEncoding("GB2312"));
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        // Each block starts at a line ending with the marker text and continues
                        // over consecutive lines starting with "Name:". The log can write the same
                        // growing list several times, so blocks are merged into distinct candidate
                        // phase lists.
                        if (line!.EndsWith("实验各个阶段处理后数据："))
                        {
                            var header = line.Substring(0, 23);
                            List<(string, int, int, int, int, int, int)> lineItem = new List<(string, int, int, int, int, int, int)>();
                            var nextLine = sr.ReadLine();
                            while (nextLine != null && nextLine.StartsWith("Name:"))
                            {
                                var tl = ReadTimeLine(nextLine);
                                lineItem.Add(tl);
                                nextLine = sr.ReadLine();
                            }
                            if (lineItem.Count != 0)
                            {
                                if (times.Count == 0)
                                {
                                    times.Add(lineItem);
                                }
                                else
                                {
                                    var last = times.Last();
                                    // A block shorter than the previous one starts a new list.
                                    if (last.Count > lineItem.Count)
                                    {
                                        times.Add(lineItem);
                                    }
                                    else if (last.Count == lineItem.Count)
                                    {
                                        // Same length: all entries except the last must match
                                        // exactly, and the last only by name and start. Then the
                                        // block replaces the previous one, updating its last
                                        // phase's times; otherwise it is added as new.
                                        var sameAs = true;
                                        for (int i = 0; i < last.Count - 1; i++)
                                        {
                                            sameAs &= last[i].Item1 == lineItem[i].Item1 && last[i].Item2 == lineItem[i].Item2 && last[i].Item3 == lineItem[i].Item3 && last[i].Item4 == lineItem[i].Item4 && last[i].Item5 == lineItem[i].Item5 && last[i].Item6 == lineItem[i].Item6 && last[i].Item7 == lineItem[i].Item7;
                                        }
                                        sameAs = sameAs && last[last.Count - 1].Item1 == lineItem[lineItem.Count - 1].Item1;
                                        sameAs = sameAs && last[last.Count - 1].Item2 == lineItem[lineItem.Count - 1].Item2;
                                        if (sameAs)
                                        {
                                            times[times.Count - 1] = lineItem;
                                        }
                                        else
                                        {
                                            times.Add(lineItem);
                                        }
                                    }
                                    else if (last.Count == lineItem.Count - 1)
                                    {
                                        // One entry longer, with every earlier entry identical:
                                        // the block extends the previous list and replaces it. For
                                        // example [A,B] followed by [A,B,C] keeps only [A,B,C].
                                        var sameAs = true;
                                        for (int i = 0; i < last.Count; i++)
                                        {
                                            sameAs = sameAs && last[i].Item1 == lineItem[i].Item1 && last[i].Item2 == lineItem[i].Item2 && last[i].Item3 == lineItem[i].Item3 && last[i].Item4 == lineItem[i].Item4 && last[i].Item5 == lineItem[i].Item5 && last[i].Item6 == lineItem[i].Item6 && last[i].Item7 == lineItem[i].Item7;
                                        }
                                        if (sameAs)
                                        {
                                            times[times.Count - 1] = lineItem;
                                        }
                                        else
                                        {
                                            times.Add(lineItem);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    foreach (var item in times)
                    {
                        var str = "";
                        foreach (var s in item)
                        {
                            str += s.Item1 + ",";
                        }
                        // Each candidate list is shown by name. Yes adds its phases, No skips to
                        // the next and Cancel stops.
                        var result = MessageBox.Show(str, "Select Phases From Log File", MessageBoxButton.YesNoCancel); ;
                        if (result == MessageBoxResult.Yes)
                        {
                            if (SampleFlowPhases != null)
                                foreach (var s in item)
                                {
                                    // The first integer is the absolute start. The other five are
                                    // offsets added to it. The two float arguments are left as
                                    // NaN.
                                    SampleFlowPhases.Add(new SampleFlowPhase(s.Item2, s.Item2 + s.Item3, s.Item2 + s.Item4, s.Item2 + s.Item5, s.Item2 + s.Item6, s.Item2 + s.Item7, float.NaN, float.NaN, "") { Name = s.Item1 });
                                }
                        }
                        else if (result != MessageBoxResult.No)
                        {
                            break;
                        }
                    }
                }
            }
            catch { }
        }
        [RelayCommand]
        void ImportGal()
        {
            try
            {
                OpenFileDialog dialog = new OpenFileDialog { Filter = "*.gal|*.gal", Multiselect = false ,CheckFileExists=true};
                bool? result = dialog.ShowDialog();
                if (result != true)
                    return;
                // Yes rewrites both names and plate positions. No or Cancel only fills plate
                // positions, and replaces names only where they are "Undefined".
                GalFileDiscription currentGal = new GalFileDiscription(new StreamReader(dialog.FileName));
                string msgText = "Existing Name May Be Overwrite, Continue?\nYes: overwrite names\nNo/Cancel: do not change names";
                var result1 = MessageBox.Show(msgText, "Overwrite Name?", MessageBoxButton.YesNoCancel);
                if (result1 == MessageBoxResult.Yes)
                {
                    var accessor = GetDataAccessor();
                    // When the array size equals the GAL grid, spot (r, c) takes GAL entry [r, c],
                    // and a null entry becomes an empty string.
                    if (accessor.NRow == currentGal.ArrayToPlatePosition.GetLength(0) && accessor.NCol == currentGal.ArrayToPlatePosition.GetLength(1))
                    {
                        foreach (var s in experimentData.SampleSpots)
                        {
                            s.Name = s.PlatePosition = currentGal.ArrayToPlatePosition[s.Row, s.Col] ?? "";
                        }
                    }
                    else
                    {
                        msgText = "Row and Col numbers does not match imported gal file.\nPlease Enter the Row and Col Shift of the left top spot to import.\n\ne.g.\n(Row=0,Col=0) to ignor right and bottom excessive ros and cols in gal file.\n(Row=1,Col=2) to ignor the first top row and 2 left cols.\n";
                        MessageBox.Show(msgText);
                        var ask = RowColumnDialog.Ask();
                        if (ask.HasValue)
                        {
                            if (ask.Value.Row < 0 || ask.Value.Col < 0)
                            {
                                MessageBox.Show("Invalid Row or Col value.");
                                // Returning here, like cancelling the file dialog, skips the final
                                // refresh.
                                return;
                            }
                            // Shifted import: spot (r, c) reads GAL entry [r + row shift, c + col
                            // shift], so shift (1, 2) maps spot (0, 0) to [1, 2]. Spots whose
                            // shifted position lies past the GAL grid keep their values.
                            foreach (var s in GetSampleSpots().ToList())
                            {
                                var position = (s.Row + ask.Value.Row, s.Col + ask.Value.Col);
                                if (position.Item1 < currentGal.ArrayToPlatePosition.GetLength(0) && position.Item2 < currentGal.ArrayToPlatePosition.GetLength(1))
                                {
                                    s.Name = s.PlatePosition = currentGal.ArrayToPlatePosition[position.Item1, position.Item2] ?? "";
                                }
                            }
                        }
                    }
                }
                else
                {
                    var accessor = GetDataAccessor();
                    // In this branch, a size mismatch imports nothing and shows no prompt.
                    if (accessor.NRow == currentGal.ArrayToPlatePosition.GetLength(0) && accessor.NCol == currentGal.ArrayToPlatePosition.GetLength(1))
                    {
                        foreach (var s in GetSampleSpots())
                        {
                            s.PlatePosition = currentGal.ArrayToPlatePosition[s.Row, s.Col] ?? "";
                            if (s.Name == "Undefined") s.Name = currentGal.ArrayToPlatePosition[s.Row, s.Col] ?? "";
                        }
                    }
                }
            }
            catch(Exception ex) { MessageBox.Show(ex.Message); }
            // Runs after a successful import and after any exception shown above, so the grid
            // shows any names already changed.
            RefreshData();
        }
    }
}
