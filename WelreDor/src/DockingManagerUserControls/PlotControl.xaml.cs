/*
 * Draws two stacked plots, processed curves above and raw signal below, next to a spot list whose
 * selection decides which spots are drawn. Every refresh path (the Refresh menu, list selection,
 * the view model's UpdatePlotEvent) ends in the full RefreshPlot. That overload can first rebuild
 * averaged reference arrays on the shared data accessor, then redraws both plots through PlotTools
 * and gathers the exported series into plotData for CSV export. Mouse handlers copy the x-range of
 * the plot being panned or zoomed to the other plot and track grabbed axis spans. RefreshPlot
 * stores the spots, phases and kinetics that the parameterless handlers read back later.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using global::WeltaDor;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;
using WelreDor.DockingManagerUserControls.ViewModels;
using global::WeltaDor.Plotter;
using Color = System.Drawing.Color;
using GridView = System.Windows.Controls.GridView;
using ListView = System.Windows.Controls.ListView;
using PixelCoordinate = ScottPlot.Coordinates;
using PixelPadding = ScottPlot.PixelPadding;
using UserControl = System.Windows.Controls.UserControl;
using global::WelreDor.DockingManagerDataModels;
namespace WelreDor.DockingManagerUserControls
{
    public partial class PlotControl : UserControl
    {

        public PlotControl()
        {
            InitializeComponent();
            // The view model is created here and set as DataContext, so the list's
            // SpotsListViewItems binding and the DataModel property resolve to it.
            PlotVM plotVm = new PlotVM();
            // Lets the view model ask for a redraw; the handler replots with the last stored
            // spots, phases and kinetics.
            plotVm.UpdatePlotEvent += RefreshPlotEventHandler;
            DataContext = plotVm;
           DataPlot.MouseDown += PlotControl_MouseDown;
            DataPlot.MouseUp += PlotControl_MouseUp;
            DataPlot.MouseMove += PlotControl_MouseMove; ;
            DataPlotOriginal.MouseDown += PlotControl_MouseDown;
            DataPlotOriginal.MouseUp += PlotControl_MouseUp;
            DataPlotOriginal.MouseMove += PlotControl_MouseMove; ;
            // A right click without dragging opens the menu DeployCustomMenu builds instead of the
            // plot control's own menu.
            DataPlot.Menu = null;
            DataPlot.UserInputProcessor.UserActionResponses.Add(new ScottPlot.Interactivity.UserActionResponses.SingleClickResponse(
                ScottPlot.Interactivity.StandardMouseButtons.Right, (control, pixel) => DeployCustomMenu(control, EventArgs.Empty)));
        }

        /// <summary>
        /// Chains to the parameterless constructor so the view model and mouse handlers exist
        /// before the first plot is drawn.
        /// </summary>
        public PlotControl(IReadOnlyList<SampleSpotDisplayModel> spotsToPlot, IReadOnlyList<SampleFlowPhase> phasesToPlot) : this()
        {
            // With a null argument the control is built empty, and nothing is drawn until
            // RefreshPlot is called.
            if (spotsToPlot == null || phasesToPlot == null) return;
            RefreshPlot(spotsToPlot, phasesToPlot);

        }

        /// <summary>
        /// Null whenever DataContext holds something other than a PlotVM.
        /// </summary>
        private PlotVM DataModel => DataContext as PlotVM;

        private readonly List<IPlottable> texts = new();

        private readonly List<SampleFlowPhasePlotControl> phasePlots =
            new List<SampleFlowPhasePlotControl>();

        public bool isShowMarkLine;

        public List<SampleSpotDisplayModel> LoadedSpots { get; set; }

        private bool useReferenceSubstraction = true;

        private bool useSateliteSubstraction = true;

        /// <summary>
        /// Uses the list's current selection when there is one, and otherwise every spot from the
        /// last RefreshPlot call.
        /// </summary>
        public IReadOnlyList<SampleSpotDisplayModel> SpotsForPlotting
        {
            get
            {
                if (SpotListView.SelectedItems.Count > 0)
                {
                    // The same backing list is cleared and refilled on each read, so a caller that
                    // keeps the returned reference sees its contents change on the next read.
                    spotsForPlotting.Clear();
                    foreach (var item in SpotListView.SelectedItems)
                        if (item is SampleSpotDisplayModel sd)
                            spotsForPlotting.Add(sd);
                    return spotsForPlotting;
                }
                else
                {
                    return LoadedSpots;
                }
            }
        }

        public List<SampleFlowPhase> PhasesToPlot { get; set; }
        public FittingResultGroup Kinetics { get; set; }
        public List<SampleFlowPhase> AllPhasesToPlot { get; set; }

        private KeyValuePair<System.Windows.Point, SignalXY> currentPoints;

        private int colorInit = 0;

        /// <summary>
        /// One entry per exported series: series name, experiment name, then the four arrays
        /// written under the Data, NoSub, Sat and Kinetic CSV columns.
        /// </summary>
        private readonly List<(string, string, double[], double[], double[], double[])> plotData = new List<(string, string, double[], double[], double[], double[])>();
        /// <summary>
        /// Backing list for SpotsForPlotting. RefreshPlot never stores this instance in
        /// LoadedSpots, so LoadedSpots keeps the full spot list.
        /// </summary>
        private readonly List<SampleSpotDisplayModel> spotsForPlotting = new List<SampleSpotDisplayModel>();

        #region Context Menu

        /// <summary>
        /// Builds a fresh context menu on each call and opens it at once; "Open in New Window"
        /// shows the upper plot in a separate viewer window.
        /// </summary>
        private void DeployCustomMenu(object sender, EventArgs e)
        {
            MenuItem saveImage = new MenuItem
            {
                Header = "Save Image..."
            };
            saveImage.Click += (a, c) =>
            {
                var fileDialog = new SaveFileDialog { Filter = "*.png|*.png" };
                if (fileDialog.ShowDialog() == true)
                    DataPlot.Plot.SavePng(fileDialog.FileName, (int)DataPlot.ActualWidth, (int)DataPlot.ActualHeight);
            };
            MenuItem copyImage = new MenuItem
            {
                Header = "Copy Image"
            };
            copyImage.Click += (a, c) =>
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(DataPlot.Plot.GetImageBytes((int)DataPlot.ActualWidth, (int)DataPlot.ActualHeight, ImageFormat.Png));
                image.EndInit();
                Clipboard.SetImage(image);
            };
            MenuItem zoomToFit = new MenuItem
            {
                Header = "Zoom to Fit Data"
            };
            zoomToFit.Click += (a, c) => { DataPlot.Plot.Axes.AutoScale(); DataPlot.Refresh(); };
            MenuItem viewFullScreen = new MenuItem
            {
                Header = "Open in New Window"
            };
            viewFullScreen.Click += (a, c) =>
            {
                WpfPlotViewer.Launch(DataPlot.Plot, "", 600, 400);
            };
            MenuItem exportDataCsv = new MenuItem
            {
                Header = "Export As Csv"
            };
            exportDataCsv.Click += DataPlotExport;

            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(saveImage);
            contextMenu.Items.Add(copyImage);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(zoomToFit);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(viewFullScreen);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(exportDataCsv);
            contextMenu.IsOpen = true;
        }

        #endregion Context Menu

        /// <summary>
        /// Mouse-wheel zoom changes only the plot under the cursor, so its new x-limits are copied
        /// to the other plot. Y-limits are left alone because the two plots show different signal
        /// scales.
        /// </summary>
        private void DataPlotAxisLimitSync_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender == DataPlot)
            {
                var ranges = DataPlot.Plot.Axes.GetLimits();
                DataPlotOriginal.Plot.Axes.SetLimitsX(ranges.XRange.Min, ranges.XRange.Max);
                // The partner plot must be refreshed here, because changing its limits does not
                // redraw it by itself.
                DataPlotOriginal.Refresh();
            }
            else if (sender == DataPlotOriginal)
            {
                var ranges = DataPlotOriginal.Plot.Axes.GetLimits();
                DataPlot.Plot.Axes.SetLimitsX(ranges.XRange.Min, ranges.XRange.Max);
                DataPlot.Refresh();
            }
        }

        /// <summary>
        /// Runs on every mouse move but syncs only while a button is held, the case where dragging
        /// pans or zooms the plot. For example, panning the upper plot from 0–100 to 20–120 also
        /// moves the lower plot's x-axis to 20–120.
        /// </summary>
        private void DataPlotAxisLimitSync(object sender, MouseEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed || e.LeftButton == MouseButtonState.Pressed)
            {
                if (sender == DataPlot)
                {
                    var ranges = DataPlot.Plot.Axes.GetLimits();
                    DataPlotOriginal.Plot.Axes.SetLimitsX(ranges.XRange.Min, ranges.XRange.Max);
                    DataPlotOriginal.Refresh();
                }
                else if (sender == DataPlotOriginal)
                {
                    var ranges = DataPlotOriginal.Plot.Axes.GetLimits();
                    DataPlot.Plot.Axes.SetLimitsX(ranges.XRange.Min, ranges.XRange.Max);
                    DataPlot.Refresh();
                }
            }
        }

        private void DataPlotSelect(object sender, MouseEventArgs e)
        {
        }

        #region Menu click event

        /// <summary>
        /// Writes every entry in plotData side by side: each series takes three columns (Data,
        /// NoSub, Sat), or four when it has a varying Kinetic array. Rows run to the longest
        /// series. The save dialog comes before the empty-data check, and any exception during
        /// writing only shows "Export Error".
        /// </summary>
        public void DataPlotExport(object sender, EventArgs e)
        {
            try
            {
                var fileDialog = new SaveFileDialog();
                fileDialog.Filter = @"*.csv|*.csv";
                if (fileDialog.ShowDialog() != true) return;

                if (plotData.Count == 0)
                {
                    MessageBox.Show("No data");
                    return;
                }

                if (plotData.Count != 0)
                {
                    using (StreamWriter sw = File.CreateText(fileDialog.FileName))
                    {
                        // A series counts as kinetic unless its fourth array holds a single
                        // repeated value. An all-zero array is dropped, while an empty one stays,
                        // because Distinct then yields 0 rather than 1.
                        var isKinetics = new bool[plotData.Count()];
                        for (var j = 0; j < plotData.Count(); ++j)
                        {
                            isKinetics[j] = true;
                            if (plotData[j].Item6.Distinct().Count() == 1)
                            {
                                isKinetics[j] = false;
                            }
                        }

                        // Sets the row count. With series of 100 and 80 points, rows 80–99 leave
                        // the second series' cells empty but still write its commas, so later
                        // columns stay aligned.
                        int tempMax = plotData.Select(it => it.Item3.Length).Max();
                        for (var i = 0; i < plotData.Count; ++i)
                        {
                            // Each header row puts the series name over the first column of its
                            // block; the extra commas pad it to the block's width of 3 or 4
                            // columns.
                            sw.Write(plotData[i].Item1);
                            sw.Write(',');
                            sw.Write(',');
                            sw.Write(',');
                            if (isKinetics[i]) sw.Write(',');
                        }
                        sw.WriteLine();
                        // The experiment-name row is written only when series come from different
                        // experiments and the first one is named, which happens after overlaid
                        // refreshes with experiment names.
                        if (plotData.Select(it => it.Item2).Distinct().Count() != 1 && plotData[0].Item2 != "")
                        {
                            for (var i = 0; i < plotData.Count; ++i)
                            {
                                sw.Write(plotData[i].Item2);
                                sw.Write(',');
                                sw.Write(',');
                                sw.Write(',');
                                if (isKinetics[i]) sw.Write(',');
                            }
                            sw.WriteLine();
                        }
                        for (var i = 0; i < plotData.Count; ++i)
                        {
                            sw.Write("Data");
                            sw.Write(',');
                            sw.Write("NoSub");
                            sw.Write(',');
                            sw.Write("Sat");
                            sw.Write(',');
                            if (isKinetics[i])
                            {
                                sw.Write("Kinetic");
                                sw.Write(',');
                            }
                        }
                        sw.WriteLine();
                        for (var i = 0; i < tempMax; ++i)
                        {
                            for (var j = 0; j < plotData.Count; ++j)
                            {
                                // Values are formatted to three decimals with the invariant culture,
                                // and each cell is followed by a comma, so every line ends with a
                                // trailing separator.
                                if (i < plotData[j].Item3.Length) sw.Write(plotData[j].Item3[i].ToString("F3", CultureInfo.InvariantCulture));
                                sw.Write(',');
                                if (i < plotData[j].Item4.Length) sw.Write(plotData[j].Item4[i].ToString("F3", CultureInfo.InvariantCulture));
                                sw.Write(',');
                                if (i < plotData[j].Item5.Length) sw.Write(plotData[j].Item5[i].ToString("F3", CultureInfo.InvariantCulture));
                                sw.Write(',');
                                if (isKinetics[j])
                                {
                                    if (i < plotData[j].Item6.Length) sw.Write(plotData[j].Item6[i].ToString("F3", CultureInfo.InvariantCulture));
                                    sw.Write(',');
                                }
                            }
                            sw.WriteLine();
                        }
                    }
                }
                MessageBox.Show("Export Completed");
            }
            catch
            {
                MessageBox.Show("Export Error");
            }
        }

        /// <summary>
        /// Same as the other handlers but with manually set, which lifts the curve-count limit so
        /// every selected spot is drawn.
        /// </summary>
        public void RefreshManually(object sender, EventArgs e)
        {
            RefreshPlot(SpotsForPlotting, PhasesToPlot, kinetics: Kinetics, manually: true, clearSpotListView: false);
        }

        public void RefreshPlot(object sender, EventArgs e)
        {
            RefreshPlot(SpotsForPlotting, PhasesToPlot, kinetics: Kinetics, clearSpotListView: false);
        }

        public void SpotListViewSelectionChanged(object sender, EventArgs e)
        {
            RefreshPlot(SpotsForPlotting, PhasesToPlot, kinetics: Kinetics, clearSpotListView: false);
        }

        private void RefreshPlotEventHandler(object sender, EventArgs e)
        {
            RefreshPlot(SpotsForPlotting, PhasesToPlot, kinetics: Kinetics, clearSpotListView: false);
        }

        #endregion Menu click event

        #region General for All

        #region RefreshPlot

        /// <summary>
        /// Plots the given spots and phases into canvas and canvasOriginal, which default to the
        /// two on-screen plots. With isClearCanvas false, new curves and export rows are added on
        /// top of the existing ones, and experimentName tags those rows. With clearSpotListView
        /// true, the list is refilled from spotsToPlot, which also resets its selection.
        /// </summary>
        public void RefreshPlot(IReadOnlyList<SampleSpotDisplayModel> spotsToPlot,
            IReadOnlyList<SampleFlowPhase> phasesToPlot, 
            ScottPlot.Plot canvas = null,
            ScottPlot.Plot canvasOriginal = null,
            FittingResultGroup kinetics = null, 
            bool isClearCanvas = true,
            string experimentName = "",
            bool manually = false,
            bool clearSpotListView = true)
        {
            // Leaves the current plots, export data and stored state untouched when there is
            // nothing to draw.
            if (phasesToPlot == null || spotsToPlot == null || spotsToPlot.Count == 0) 
            {
                return;
            }
            // Stored so the parameterless refresh handlers can replot the same input later.
            // Callers must pass List instances, because of these casts.
            if (!ReferenceEquals(spotsToPlot, spotsForPlotting)) LoadedSpots = (List<SampleSpotDisplayModel>)spotsToPlot;
            PhasesToPlot = (List<SampleFlowPhase>)phasesToPlot;
            Kinetics = kinetics;

            var dataLoader = LocalCache.CurrentDataAccessor;
            
            if (canvas == null) canvas = DataPlot.Plot;
            if (canvasOriginal == null) canvasOriginal = DataPlotOriginal.Plot;

            // Rebuilds the averaged reference arrays on the data accessor before any plotting
            // call, so the plotting calls see the current reference set.
            if (useReferenceSubstraction)
            {
                RebuildRefIfNecessary();
            }

            if (isClearCanvas)
            {
                canvas.Clear();
                canvasOriginal.Clear();
                plotData.Clear();
                // A full redraw also empties plotData, so CSV export only ever holds the series
                // from the last clear onward. colorInit counts how many overlays have been added
                // since then.
                colorInit = 0;
            }
            else
            {
                colorInit += 1;
            }
            
            if (DataModel != null)
            {
                if (clearSpotListView)
                {
                    DataModel.SpotsListViewItems.Clear();
                    foreach (var spot in spotsToPlot)
                    {
                        DataModel.SpotsListViewItems.Add(spot);
                    }
                    // Setting each column width to its actual width and then back to NaN makes the
                    // GridView auto-size the column again for the new spot names.
                    if (SpotListView.View is GridView gridView)
                    {
                        foreach (var column in gridView.Columns)
                        {
                            column.Width = column.ActualWidth;
                            column.Width = double.NaN;
                        }
                    }
                }
            }
            canvas.Layout.Default();

            // For a single spot with denoising turned off, the curve is first drawn without
            // time-point markers. The general pass below still runs afterwards with denoising
            // forced on.
            if (!DataModel.DenoiseCurves && spotsToPlot.Count == 1)
            {
                var plottingOptionsNoDenoise = DataModel.PlottingOptions;
                plottingOptionsNoDenoise.TimePointMarkerLevel = PlottingOptions.MarkerLevel.None;
                PlotTools.NRefreshPlot(canvas, dataLoader, spotsToPlot, phasesToPlot, kinetics,
                     plottingOptionsNoDenoise);
                if (DataModel.OriginalDisplayedIsChecked)
                    PlotTools.NRefreshOriginalPlot(canvasOriginal, dataLoader, spotsToPlot, phasesToPlot,
                        null, plottingOptionsNoDenoise);
            }

            var plottingOptions = DataModel.PlottingOptions;
            plottingOptions.DenoiseCurves = true;

            // Only a manual refresh lifts the curve-count limit, set through the same options
            // object taken from the view model.
            if (manually == true) plottingOptions.NumberOfCurveLimit = int.MaxValue;
            PlotTools.NRefreshPlot(canvas, dataLoader, spotsToPlot, phasesToPlot, kinetics, plottingOptions);

            if (DataModel.OriginalDisplayedIsChecked)
                PlotTools.NRefreshOriginalPlot(canvasOriginal, dataLoader, spotsToPlot, phasesToPlot,
                    null, plottingOptions);

            // Read after the plotting calls above, and each series is tagged with experimentName
            // for the second CSV header row.
            plotData.AddRange(PlotTools.PlotDataExport.Select(it =>
                (it.Item1, experimentName, it.Item2, it.Item3, it.Item4, it.Item5)));

            // Falls back to arbitrary units when response units are chosen or when any spot has
            // fewer than two spot or satellite correction indexes. For example, a spot with a
            // single SpotUnitCorrectionIndexes entry forces "Arbitrary Unit (AU)" for the whole
            // plot.
            if (plottingOptions.PlottingUnit == UnitMode.ResponseUnit ||
                !spotsToPlot.All(
                    s => s.SpotUnitCorrectionIndexes.Length > 1 && s.SatelliteUnitCorrectionIndexes.Length > 1))
            {
                canvas.YLabel("Arbitrary Unit (AU)");
                canvasOriginal.YLabel("Arbitrary Unit (AU)");

            }
            else
            {
                if (plottingOptions.PlottingUnit == UnitMode.CorrectionsByPeakHeightsScaled100)
                {
                    canvas.YLabel("100RU");
                    canvasOriginal.YLabel("100RU");
                }
                else if (plottingOptions.PlottingUnit == UnitMode.CorrectionsByPanel)
                {
                    canvas.YLabel("Resonance Unit (RU)");
                    canvasOriginal.YLabel("Resonance Unit (RU)");
                }
            }

            // Both plots get the same fixed padding (left, right, bottom, top), so their data
            // areas line up horizontally and synced x-ranges sit at the same screen positions.
            var paddings = new PixelPadding(60, 4, 30, 40);
            canvas.Layout.Fixed(paddings);
            canvasOriginal.Layout.Fixed(paddings);


            // A legend position of null means no legend is wanted on either plot.
            if (!DataModel.PlottingOptions.LegendPosition.HasValue)
            {
                canvas.HideLegend();
                canvasOriginal.HideLegend();
            }

            // The on-screen controls are always refreshed, even when the caller passed its own
            // canvases.
            DataPlot.Refresh();
            DataPlotOriginal.Refresh();

        }

        /// <summary>
        /// Replots new spots with the stored phases, default options and a cleared canvas, which
        /// also refills the spot list.
        /// </summary>
        public void RefreshPlot(IReadOnlyList<SampleSpotDisplayModel> spotsToPlot)
        {
            RefreshPlot(spotsToPlot, PhasesToPlot);
        }

        #endregion RefreshPlot

        #endregion General for All

        #region AxisSpan Tryouts

        /// <summary>
        /// The span grabbed on mouse down, moved by mouse moves and released on mouse up; null
        /// while nothing is being dragged.
        /// </summary>
        private AxisSpanUnderMouse SpanBeingDragged;

        /// <summary>
        /// Grabs the topmost axis span near the press point, if any, so that later moves can drag
        /// it.
        /// </summary>
        private void PlotControl_MouseDown(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if(sender == DataPlot)
            {
                Point position = e.GetPosition(DataPlot);
                var aus = GetSpanUnderMouse((float)position.X, (float)position.Y, DataPlot);
                if (aus is not null)
                {
                    SpanBeingDragged = aus;
                }
            }
            else if(sender == DataPlotOriginal)
            {
                Point position = e.GetPosition(DataPlotOriginal);
                var aus = GetSpanUnderMouse((float)position.X, (float)position.Y, DataPlotOriginal);
                if (aus is not null)
                {
                    SpanBeingDragged = aus;
                }
            }
        }

        /// <summary>
        /// Releases any grabbed span and redraws the plot it came from.
        /// </summary>
        private void PlotControl_MouseUp(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender == DataPlot)
            {
                SpanBeingDragged = null;
                DataPlot.Refresh();
            }
            else if (sender == DataPlotOriginal)
            {
                SpanBeingDragged = null;
                DataPlotOriginal.Refresh();
            }
        }

        /// <summary>
        /// While a span is grabbed, converts the mouse pixel position to plot coordinates and drags
        /// the span there. Otherwise the cursor is set to the grab a press would make: edge resize
        /// horizontally or vertically, or moving the whole span.
        /// </summary>
        private void PlotControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender == DataPlot)
            {
                if (SpanBeingDragged != null)
                {
                    Point position = e.GetPosition(DataPlot);
                    Coordinates coordinates = DataPlot.Plot.GetCoordinates((float)position.X, (float)position.Y, null, null);
                    SpanBeingDragged.DragTo(coordinates);
                    DataPlot.Refresh();
                    return;
                }
                Point position2 = e.GetPosition(DataPlot);
                AxisSpanUnderMouse axisSpanUnderMouse = GetSpanUnderMouse((float)position2.X, (float)position2.Y, DataPlot);
                if (axisSpanUnderMouse == null)
                {
                    base.Cursor = System.Windows.Input.Cursors.Arrow;
                    return;
                }
                if (axisSpanUnderMouse.IsResizingHorizontally)
                {
                    base.Cursor = System.Windows.Input.Cursors.SizeWE;
                    return;
                }
                if (axisSpanUnderMouse.IsResizingVertically)
                {
                    base.Cursor = System.Windows.Input.Cursors.SizeNS;
                    return;
                }
                if (axisSpanUnderMouse.IsMoving)
                {
                    base.Cursor = System.Windows.Input.Cursors.SizeAll;
                    return;
                }
            }else if (sender == DataPlotOriginal)
            {
                if (SpanBeingDragged != null)
                {
                    Point position = e.GetPosition(DataPlotOriginal);
                    Coordinates coordinates = DataPlotOriginal.Plot.GetCoordinates((float)position.X, (float)position.Y, null, null);
                    SpanBeingDragged.DragTo(coordinates);
                    DataPlotOriginal.Refresh();
                    return;
                }
                Point position2 = e.GetPosition(DataPlotOriginal);
                AxisSpanUnderMouse axisSpanUnderMouse = GetSpanUnderMouse((float)position2.X, (float)position2.Y, DataPlotOriginal);
                if (axisSpanUnderMouse == null)
                {
                    base.Cursor = System.Windows.Input.Cursors.Arrow;
                    return;
                }
                if (axisSpanUnderMouse.IsResizingHorizontally)
                {
                    base.Cursor = System.Windows.Input.Cursors.SizeWE;
                    return;
                }
                if (axisSpanUnderMouse.IsResizingVertically)
                {
                    base.Cursor = System.Windows.Input.Cursors.SizeNS;
                    return;
                }
                if (axisSpanUnderMouse.IsMoving)
                {
                    base.Cursor = System.Windows.Input.Cursors.SizeAll;
                }
            }
        }

        /// <summary>
        /// Tests a 10-pixel square around the point in plot coordinates against each axis span,
        /// last added first, so the span drawn on top wins when spans overlap.
        /// </summary>
        private AxisSpanUnderMouse GetSpanUnderMouse(float x, float y, WpfPlot plot)
        {
            CoordinateRect coordinateRect = plot.Plot.GetCoordinateRect(x, y, 10f);
            foreach (AxisSpan axisSpan in plot.Plot.GetPlottables<AxisSpan>().Reverse())
            {
                AxisSpanUnderMouse axisSpanUnderMouse = axisSpan.UnderMouse(coordinateRect);
                if (axisSpanUnderMouse != null)
                {
                    return axisSpanUnderMouse;
                }
            }
            return null;
        }

        #endregion AxisSpan Tryouts

        #region Reference Substraction

        /// <summary>
        /// Averaged reference curves, kept together with the copies stored on the data accessor.
        /// </summary>
        private double[] negRefSubstracted { get; set; }
        private double[] negRefPlain { get; set; }

        /// <summary>
        /// Recomputes only when SampleSpot.refChangedOnce is set, and clears that flag afterwards,
        /// so repeated refreshes skip the work until the flag is set true again. With no reference
        /// spots, both reference arrays on the accessor are set to null.
        /// </summary>
        private void RebuildRefIfNecessary(float readerEps = 0.0f)
        {
            var dataLoader = LocalCache.CurrentDataAccessor;
            var exp = LocalCache.CurrentDataModel;
            if (dataLoader == null || exp == null) return;
            if (SampleSpot.refChangedOnce == true)
            {
                // Every spot marked IsReference in the current experiment is averaged, not just
                // the spots being plotted.
                var refSpots = exp.SampleSpots.Where(i => i.IsReference).ToList();

                if (refSpots.Any())
                {
                    (var averageSpot, var averageSubtracted, _) = dataLoader[refSpots[0], true, true];
                    if (refSpots.Count > 1)
                    {
                        for (int i = 1; i < refSpots.Count; ++i)
                        {
                            (var loopSpot, var loopSubtracted, _) = dataLoader[refSpots[i], true, true];
                            // Loops over the first reference's length, so every other reference
                            // needs at least that many points.
                            for (int i1 = 0; i1 < averageSpot.Length; i1++)
                            {
                                averageSpot[i1] += loopSpot[i1];
                            }

                            for (int i1 = 0; i1 < averageSubtracted.Length; i1++)
                            {
                                averageSubtracted[i1] += loopSubtracted[i1];
                            }
                        }

                        for (int i1 = 0; i1 < averageSpot.Length; i1++)
                        {
                            // Divides the sums by the reference count. For example, two references
                            // with values 2 and 4 at one index sum to 6, which gives 3.
                            averageSpot[i1] /= refSpots.Count;
                        }

                        for (int i1 = 0; i1 < averageSubtracted.Length; i1++)
                        {
                            averageSubtracted[i1] /= refSpots.Count;
                        }
                    }
                    negRefPlain = averageSpot;
                    negRefSubstracted = averageSubtracted;
                    // Stored on the shared data accessor, where the plotting calls above can use
                    // it.
                    dataLoader.NegativeControlSpot = negRefPlain;
                    dataLoader.NegativeControlSubtracted = averageSubtracted;
                    SampleSpot.refChangedOnce = false;
                }
                else
                {
                    dataLoader.NegativeControlSpot = null;
                    dataLoader.NegativeControlSubtracted = null;
                    negRefSubstracted = null;
                    negRefPlain = null;
                    SampleSpot.refChangedOnce = false;
                }
            }
        }

        #endregion Reference Substraction

        
        private void SpotListViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshPlot(SpotsForPlotting, PhasesToPlot, kinetics: Kinetics, clearSpotListView: false);
        }
    }
}
