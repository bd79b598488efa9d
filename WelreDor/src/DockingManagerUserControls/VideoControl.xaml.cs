/*
 * Draws sample spots as circles over a 1224-pixel square image, lets the mouse wheel zoom the
 * image canvas, and selects spots with a dragged rectangle. The circles list is the shared state:
 * RefreshSelectedSpots rebuilds it from LocalCache.CurrentDataModel, the mouse handlers change
 * which circles are selected, and UpdateDataContextSpotsSelection copies that selection into the
 * VideoVM by row and column. A mouse-down stores the drag start, each move while the left button
 * is held redraws DraggingRect, and the mouse-up picks the circles whose centres lie inside it.
 * The three-state Spots checkbox decides what is drawn and whether dragging selects anything.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WeltaDor;
using WelreDor.ArraySelection;
using WelreDor.DockingManagerDataModels;
using WelreDor.DockingManagerUserControls.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;

namespace WelreDor.DockingManagerUserControls;

/// <summary>
///     VideoControl.xaml 的交互逻辑
/// </summary>
[ObservableObject]
public partial class VideoControl : UserControl
{
    /// <summary>
    /// NotifyPropertyChangedFor makes bindings on the bool wrapper refresh whenever this Visibility
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RowColBoolVisibility))]
    private Visibility rowColVisibility;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpotsBoolVisibility))]
    private Visibility spotsVisibility;
    /// <summary>
    /// autoRefreshAllSpots compares this with LocalCache.CurrentDataModel to decide whether the
    /// circles must be rebuilt.
    /// </summary>
    private SpriExperiment? allSpotExp;

    /// <summary>
    /// Holds one VideoCircle per sample spot, each linked to its Path on MarkerCanvas; selection is
    /// kept here and copied into the view model.
    /// </summary>
    private readonly List<VideoCircle> circles = new();
    /// <summary>
    /// Matches the 1224 Width and Height of both canvases in the XAML; ratio positions are scaled
    /// by it, so a ratio of 0.5 lands at 612.
    /// </summary>
    private int imgHeight = 1224;

    private int imgWidth = 1224;
    /// <summary>
    /// These Binding objects are built once and applied to many targets, so stroke widths and
    /// visibility follow a single source.
    /// </summary>
    private Binding ThickLineThicknessBinding;
    private Binding ThinLineThicknessBinding;
    private Binding VisibilityRCBinding;
    private Binding VisibilitySpotsBinding;

    /// <summary>
    /// Held in canvas coordinates and bound to the yellow selection path's RectangleGeometry, so
    /// assigning it reshapes the box.
    /// </summary>
    [ObservableProperty] private Rect draggingRect = new(0, 0, 0, 0);

    [ObservableProperty] private Visibility draggingVisibility = Visibility.Hidden;

    public VideoControl()
    {
        InitializeComponent();
        DataContext = new VideoVM();

        // Stroke thickness follows CanvasZoomer.ScaleX through ScaleToThicknessConverter, with 2.0
        // for thin lines and 4.0 for the thick selection box.
        ThinLineThicknessBinding = new Binding("ScaleX")
        {
            Source = CanvasZoomer, Converter = ScaleToThicknessConverter.Instance,
            ConverterParameter = 2.0
        };
        ThickLineThicknessBinding = new Binding("ScaleX")
        {
            Source = CanvasZoomer, Converter = ScaleToThicknessConverter.Instance,
            ConverterParameter = 4.0
        };
        VisibilityRCBinding = new Binding(nameof(RowColVisibility)) { Source = this };
        VisibilitySpotsBinding = new Binding(nameof(SpotsVisibility)) { Source = this };
        // Has to run after ThickLineThicknessBinding is assigned, because the selection path binds
        // its stroke to it.
        DraggingRectInit();
    }

    private void MouseLeftClick(object sender, EventArgs e)
    {
        // Wired to MouseDown on the whole control, which is Focusable, so any click moves keyboard
        // focus here.
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Returns true when the circles were rebuilt and false when nothing was done.
    /// </summary>
    private bool autoRefreshAllSpots()
    {
        if (allSpotExp != LocalCache.CurrentDataModel && LocalCache.CurrentDataModel != null)
        {
            allSpotExp = LocalCache.CurrentDataModel;
            if (DataContext is VideoVM vm)
            {
                vm.SampleSpotsEnumerable = LocalCache.CurrentDataModel.SampleSpots;
            }

            // Each circle's Path is found through LinkedDisplayObject; the selection path is not
            // in circles, so it survives the rebuild.
            circles.ForEach(c => MarkerCanvas.Children.Remove(c.LinkedDisplayObject as UIElement));
            circles.Clear();

            foreach (var spot in LocalCache.CurrentDataModel.SampleSpots)
            {
                // A spot at ratio (0.25, 0.5) with ratio radius 0.01 becomes a circle centred at
                // (306, 612) with a radius of 12.24.
                VideoCircle videoCircle = new VideoCircle
                {
                    Center = new Point(spot.RatioPositionX * imgWidth, spot.RatioPositionY * imgWidth),
                    Radius = spot.RatioRadius * imgWidth, IsSelected = false
                };
                videoCircle.Row = spot.Row;
                videoCircle.Column = spot.Col;
                circles.Add(videoCircle);
                AddCircle(videoCircle);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Makes the given spots the whole selection: it rebuilds the circles if needed, clears every
    /// circle, then marks each circle whose row and column match a spot.
    /// </summary>
    public void RefreshSelectedSpots(ICollection<SampleSpotDisplayModel> spots, SampleFlowPhase? phase = null)
    {
        autoRefreshAllSpots();
        foreach (var circle in circles)
            circle.IsSelected = false;
        foreach (var spot in spots)
        {
            // A spot with no matching circle is skipped; if two circles share a row and column,
            // only the first one is marked.
            var matchingCircle = circles.Where(it => it.Row == spot.Row && it.Column == spot.Col).FirstOrDefault();

            if (matchingCircle != null)
                matchingCircle.IsSelected = true;
        }

        // Called without the flag, so a refresh from outside does not raise VideoSpotsChanged.
        UpdateDataContextSpotsSelection();
    }

    private Point DraggingStartPoint { get; set; }

    /// <summary>
    /// Visible reads as true; Hidden and Collapsed both read as false, and setting false always
    /// gives Collapsed.
    /// </summary>
    public bool RowColBoolVisibility
    {
        get => RowColVisibility == Visibility.Visible;
        set => RowColVisibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool SpotsBoolVisibility
    {
        get => SpotsVisibility == Visibility.Visible;
        set => SpotsVisibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the single yellow selection rectangle once; later drags only change DraggingRect and
    /// DraggingVisibility through bindings.
    /// </summary>
    private void DraggingRectInit()
    {
        Path draggingPath = new Path();
        draggingPath.Stroke = Brushes.Yellow;
        draggingPath.SetBinding(Path.StrokeThicknessProperty, ThickLineThicknessBinding);
        DraggingVisibility = Visibility.Hidden;
        Binding DraggingVisibilityBinding = new Binding(nameof(DraggingVisibility)) { Source = this };
        draggingPath.SetBinding(Path.VisibilityProperty, DraggingVisibilityBinding);

        RectangleGeometry geometry = new RectangleGeometry();
        Binding DraggingRectBinding = new Binding(nameof(DraggingRect)) { Source = this };
        BindingOperations.SetBinding(geometry, RectangleGeometry.RectProperty, DraggingRectBinding);

        draggingPath.Data = geometry;
        // Added before any circle, so circles added later are drawn on top of it.
        MarkerCanvas.Children.Add(draggingPath);
    }

    /// <summary>
    /// A row line spans the full width with both Y ends bound to the line's Value; a column line
    /// spans the full height with both X ends bound to it.
    /// </summary>
    private Line AddLine(LineRC l)
    {
        Line line = new Line();
        l.LinkedDisplayObject = line;
        Binding valueBinding = new Binding(nameof(l.Value)) { Source = l };
        if (l.IsRow)
        {
            line.X1 = 0;
            line.X2 = imgWidth;
            BindingOperations.SetBinding(line, Line.Y1Property, valueBinding);
            BindingOperations.SetBinding(line, Line.Y2Property, valueBinding);
        }
        else
        {
            line.Y1 = 0;
            line.Y2 = imgHeight;
            BindingOperations.SetBinding(line, Line.X1Property, valueBinding);
            BindingOperations.SetBinding(line, Line.X2Property, valueBinding);
        }

        BindingOperations.SetBinding(line, Line.StrokeThicknessProperty, ThinLineThicknessBinding);
        BindingOperations.SetBinding(line, Line.VisibilityProperty, VisibilityRCBinding);
        line.Stroke = Brushes.White;
        MarkerCanvas.Children.Add(line);

        return line;
    }

    /// <summary>
    /// Radius, centre, stroke brush and visibility are all bound to the VideoCircle, so changing
    /// the circle updates its Path without rebuilding it.
    /// </summary>
    private Path AddCircle(VideoCircle c)
    {
        EllipseGeometry geometry = new EllipseGeometry();

        Path path = new Path();

        Binding RadiusBinding = new Binding("Radius") { Source = c };
        BindingOperations.SetBinding(geometry, EllipseGeometry.RadiusXProperty, RadiusBinding);
        BindingOperations.SetBinding(geometry, EllipseGeometry.RadiusYProperty, RadiusBinding);

        Binding CenterBinding = new Binding("Center") { Source = c };
        BindingOperations.SetBinding(geometry, EllipseGeometry.CenterProperty, CenterBinding);

        Binding LineBrushBinding = new Binding("LineBrush") { Source = c };
        Binding VisibilityBinding = new Binding("Visibility") { Source = c };
        path.SetBinding(Path.StrokeProperty, LineBrushBinding);
        path.SetBinding(Path.StrokeThicknessProperty, ThinLineThicknessBinding);
        path.SetBinding(Path.VisibilityProperty, VisibilityBinding);

        path.Data = geometry;
        MarkerCanvas.Children.Add(path);
        // This link is what lets autoRefreshAllSpots remove the Path later.
        c.LinkedDisplayObject = path;
        return path;
    }

    #region Utils

    private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel notch up multiplies the scale by 1.1; each notch down divides it by 1.3.
        if (e.Delta > 0)
        {
            CanvasZoomer.ScaleX *= 1.1;
            CanvasZoomer.ScaleY *= 1.1;
        }
        else if (e.Delta < 0)
        {
            // The scale floor is 0.3: 0.35 / 1.3 ≈ 0.27 is raised back to 0.3, and a scale already
            // at 0.3 does not change.
            if (CanvasZoomer.ScaleX > .3 && CanvasZoomer.ScaleY > .3)
            {
                CanvasZoomer.ScaleY /= 1.3;
                CanvasZoomer.ScaleX /= 1.3;
                if (CanvasZoomer.ScaleX < .3)
                {
                    CanvasZoomer.ScaleX = .3;
                    CanvasZoomer.ScaleY = .3;
                }
            }
        }

        // The scale centre follows the cursor, and the scroll offsets shift by the cursor's
        // distance from the viewport centre.
        var mousePos = e.GetPosition(VideoScrollViewer);
        CanvasZoomer.CenterX = mousePos.X;
        CanvasZoomer.CenterY = mousePos.Y;

        var diff = mousePos - new Point(VideoScrollViewer.ActualWidth / 2, VideoScrollViewer.ActualHeight / 2);
        VideoScrollViewer.ScrollToHorizontalOffset(VideoScrollViewer.HorizontalOffset + diff.X);
        VideoScrollViewer.ScrollToVerticalOffset(VideoScrollViewer.VerticalOffset + diff.Y);

        // Marking the event handled keeps the ScrollViewer from also scrolling on the same wheel
        // turn.
        e.Handled = true;
    }

    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The position is relative to the canvas the user pressed on, the same frame that
        // Canvas_MouseMove uses for DraggingRect.
        var start = e.GetPosition(sender as UIElement);
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DraggingVisibility = Visibility.Hidden;
            DraggingRect = Rect.Empty;
        }
        DraggingStartPoint = start;
    }

    private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        DraggingVisibility = Visibility.Hidden;
        if (DataContext is VideoVM vm)
        {
            // A null IsChecked counts as false, so only the fully checked Spots state selects
            // anything.
            if (DrawSpots.IsChecked ?? false)
            {
                var targetCircles = circles.Where(it => DraggingRect.Contains(it.Center));
                var selectedCount = targetCircles.Where(it => it.IsSelected).Count();

                // An empty box clears the whole selection and still notifies the plots.
                if (targetCircles.Count() == 0)
                {
                    foreach (var videoCircle in circles)
                        videoCircle.IsSelected = false;
                    UpdateDataContextSpotsSelection(true);

                    return;
                }

                // If every circle in the box is already selected, the selection is replaced by the
                // box's circles; otherwise they are added. With A and B selected, a box over B
                // leaves only B, and a box over B and an unselected C leaves A, B and C.
                if (targetCircles.Count() == selectedCount)
                {
                    foreach (var videoCircle in circles)
                        videoCircle.IsSelected = false;
                }

                foreach (var videoCircle in targetCircles)
                    videoCircle.IsSelected = true;
                UpdateDataContextSpotsSelection(true);
            }
        }
    }

    /// <summary>
    /// 当前 Video 控件内，点的选择发生变更后触发的事件
    /// </summary>
    public event EventHandler<RefreshPlotEventArgs>? VideoSpotsChanged;

    /// <summary>
    /// Clears every view-model spot first, then sets the spot at each selected circle's row and
    /// column, so the view model always ends up matching the circles.
    /// </summary>
    private void UpdateDataContextSpotsSelection(bool isNeedUpdatePlot = false)
    {
        if (DataContext is VideoVM vm)
        {
            foreach (var item in vm.SampleSpotsEnumerable)
                item.IsSelected = false;
            foreach (var circle in circles.Where(it => it.IsSelected))
                vm[circle.Row, circle.Column].IsSelected = true;

            // The event carries vm.SampleSpotsSelectedEnumerable and is raised only when the
            // caller asks for a plot update.
            if (VideoSpotsChanged != null & isNeedUpdatePlot)
                VideoSpotsChanged(this, new RefreshPlotEventArgs(vm.SampleSpotsSelectedEnumerable));
        }
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (DataContext != null)
        {
            var p = e.GetPosition(sender as IInputElement);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A start point with X or Y equal to zero draws no box, so a press on the canvas's
                // top or left edge does not start a drag.
                if (DraggingStartPoint.X != 0 && DraggingStartPoint.Y != 0)
                {
                    DraggingVisibility = Visibility.Visible;
                    // Rect(Point, Point) orders the corners itself, so dragging in any direction
                    // gives a valid rectangle.
                    DraggingRect = new Rect(DraggingStartPoint, p);
                }
            }
        }
    }

    /// <summary>
    /// A three-state WPF checkbox cycles from checked to indeterminate to unchecked; this handler
    /// applies the new state.
    /// </summary>
    private void DrawSpots_Click(object sender, RoutedEventArgs e)
    {
        if (DrawSpots.IsChecked == true)
        {
            MarkerCanvas.Visibility = Visibility.Visible;

            foreach (var circle in circles)
            {
                circle.Visibility = Visibility.Visible;
            }
        }
        else if (DrawSpots.IsChecked == null)
        {
            foreach (var circle in circles)
            {
                if (!circle.IsSelected)
                {
                    circle.Visibility = Visibility.Collapsed;
                }
            }
        }
        else
        {
            // Unchecked hides the whole overlay, selection box included, and makes every circle
            // visible again so that the next checked state starts from the full set.
            MarkerCanvas.Visibility = Visibility.Collapsed;

            foreach (var circle in circles)
            {
                circle.Visibility = Visibility.Visible;
            }
        }
    }

    private void PhaseComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is VideoVM vm)
            vm.PhaseChangedCommand.Execute(null);
    }

    #endregion
}
