/*
 * Draws a plate's row and column grid lines and spot circles on MarkerCanvas and turns mouse input
 * into commands for an ArraySelectorAutoDataModel. When DataContext changes, the control
 * subscribes to the model's RCs and Spots collections, and each added item gets a WPF shape bound
 * to its properties, stored back on the item as LinkedDisplayObject so it can be removed later.
 * Stroke thickness is bound to the zoom transform's ScaleX, and wheel events change that zoom.
 * Mouse down, move and up build a selection rectangle, then hand it and the release point to the
 * model.
 */
using System.Windows.Controls;
using System.Xml.Linq;
using System.Windows;
using System;
using System.Collections.Specialized;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelreDor.ArraySelection
{
    [ObservableObject]
    public partial class ArraySelectorAuto : UserControl
    {
        /// <summary>
        /// The generated RowColVisibility property also notifies RowColBoolVisibility, so bindings
        /// on the bool wrapper refresh when the enum changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RowColBoolVisibility))]
        Visibility rowColVisibility;

        /// <summary>
        /// One binding object is shared by every grid line, so toggling RowColVisibility shows or
        /// hides all lines at once.
        /// </summary>
        Binding VisibilityRCBinding;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SpotsBoolVisibility))]
        Visibility spotsVisibility;

        Binding VisibilitySpotsBinding;

        /// <summary>
        /// Shared thickness bindings read CanvasZoomer.ScaleX through ScaleToThicknessConverter,
        /// with parameter 2.0 for grid lines and spots and 4.0 for the selection rectangle.
        /// </summary>
        Binding ThinLineThicknessBinding;

        Binding ThickLineThicknessBinding;


        public Button CloseButton => DialogCloseButton;
        /// <summary>
        /// Hides the base DataContext with a typed view; the getter returns null when the context
        /// is not an ArraySelectorAutoDataModel.
        /// </summary>
        public ArraySelectorAutoDataModel DataContext
        {
            get => base.DataContext as ArraySelectorAutoDataModel;
            set => base.DataContext = value;
        }
        public ArraySelectorAuto()
        {
            // Must run first because the bindings below use CanvasZoomer as their source, and
            // DraggingRectInit must run after ThickLineThicknessBinding is built because it
            // applies that binding.
            InitializeComponent();
            // The control makes its own model; DataContextChanged then subscribes the canvas to it.
            DataContext = new ArraySelectorAutoDataModel();
            // init binding
            this.ThinLineThicknessBinding = new Binding("ScaleX")
            {
                Source = CanvasZoomer,
                Converter = ScaleToThicknessConverter.Instance,
                ConverterParameter = 2.0,
            };
            this.ThickLineThicknessBinding = new Binding("ScaleX")
            {
                Source = CanvasZoomer,
                Converter = ScaleToThicknessConverter.Instance,
                ConverterParameter = 4.0,
            };
            this.VisibilityRCBinding = new Binding("RowColVisibility")
            {
                Source = this
            };
            this.VisibilitySpotsBinding = new Binding("SpotsVisibility")
            {
                Source = this
            };

            //其他初始化
            DraggingRectInit();
            //窗口创建和销毁事件
            this.CloseButton.Click += (s, e) =>
            {
                // When plate CSV files were not imported, the user is asked to confirm, and any
                // answer other than Yes marks the click event as handled.
                if (!DataContext.ImportCsvFlag)
                    if (MessageBox.Show("Plate CSV files has not been imported, continue?", "File Not Selected", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        e.Handled = true;
            };
        }
        #region 平移相关的行列框成员
        /// <summary>
        /// Selection rectangle in canvas coordinates, drawn by the path that DraggingRectInit
        /// creates.
        /// </summary>
        [ObservableProperty]
        Rect draggingRect = new(0, 0, 0, 0);

        [ObservableProperty]
        Visibility draggingVisibility = Visibility.Hidden;

        /// <summary>
        /// Point where the last mouse press happened; while either coordinate is zero, MouseMove
        /// draws no rectangle.
        /// </summary>
        Point DraggingStartPoint { get; set; }
        #endregion

        /// <summary>
        /// Bool wrappers for two-way binding, for example to a toggle; setting false collapses the
        /// shapes, so they take no layout space.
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
        /// Creates the single yellow selection path, added to MarkerCanvas before any line or
        /// circle. Its RectangleGeometry follows DraggingRect, and its visibility follows
        /// DraggingVisibility.
        /// </summary>
        private void DraggingRectInit()
        {
            Path path = new()
            {
                Stroke = Brushes.Yellow,
            };
            path.SetBinding(Path.StrokeThicknessProperty, this.ThickLineThicknessBinding);
            DraggingVisibility = Visibility.Hidden;
            var visibilityBinding = new Binding("DraggingVisibility")
            {
                Source = this,
            };
            path.SetBinding(Path.VisibilityProperty, visibilityBinding);

            RectangleGeometry rect = new();
            var rectBinding = new Binding("DraggingRect")
            {
                Source = this,
            };
            BindingOperations.SetBinding(rect, RectangleGeometry.RectProperty, rectBinding);
            path.Data = rect;
            this.MarkerCanvas.Children.Add(path);
        }

        #region add items
        /// <summary>
        /// 添加各元素对应的线
        /// </summary>
        /// <param name="l"></param>
        /// <returns></returns>
        private Line AddLine(LineRC l)
        {
            var line = new Line();
            // Storing the shape on the item lets the collection handlers find and remove it later.
            l.LinkedDisplayObject = line;
            var valueBinding = new Binding("Value")
            {
                Source = l,
            };
            // A row is a horizontal line across the whole image at Y = Value, and a column is a
            // vertical line at X = Value. For example, a row with Value 100 spans (0,100) to
            // (2448,100) and moves when Value changes.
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

            // Line inherits the Shape-level StrokeThicknessProperty, so the Path-qualified field
            // applies to it too.
            BindingOperations.SetBinding(line, Path.StrokeThicknessProperty, this.ThinLineThicknessBinding);
            BindingOperations.SetBinding(line, Path.VisibilityProperty, this.VisibilityRCBinding);
            line.Stroke = Brushes.White;
            MarkerCanvas.Children.Add(line);

            return line;
        }

        /// <summary>
        /// 添加各元素对应的圆
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private Path AddCircle(Circle c)
        {
            EllipseGeometry circle = new();
            Path path = new();
            var radiusBinding = new Binding("Radius")
            {
                Source = c,
            };
            // The same Radius drives both axes, so the ellipse stays a circle centred on the
            // item's Center.
            BindingOperations.SetBinding(circle, EllipseGeometry.RadiusXProperty, radiusBinding);
            BindingOperations.SetBinding(circle, EllipseGeometry.RadiusYProperty, radiusBinding);
            var validBinding = new Binding("Center")
            {
                Source = c,
            };
            BindingOperations.SetBinding(circle, EllipseGeometry.CenterProperty, validBinding);
            var brushBinding = new Binding("LineBrush")
            {
                Source = c
            };
            // Stroke comes from the item's LineBrush, so the item can recolour its own circle.
            path.SetBinding(Path.StrokeProperty, brushBinding);
            path.SetBinding(Path.StrokeThicknessProperty, this.ThinLineThicknessBinding);
            path.SetBinding(Path.VisibilityProperty, this.VisibilitySpotsBinding);
            path.Data = circle;

            MarkerCanvas.Children.Add(path);
            c.LinkedDisplayObject = path;
            return path;
        }
        #endregion

        #region 鼠标操作
        private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch changes both axes by 0.02, so the aspect ratio stays fixed.
            if (e.Delta > 0)
            {
                CanvasZoomer.ScaleX += 0.02;
                CanvasZoomer.ScaleY += 0.02;
            }
            else if (e.Delta < 0)
            {
                // Shrinking happens only while both scales are above 0.3, so from 1.0 the zoom
                // stops after about 35 notches, at roughly 0.28 to 0.3.
                if (CanvasZoomer.ScaleX > 0.3 && CanvasZoomer.ScaleY > 0.3)
                {
                    CanvasZoomer.ScaleY -= 0.02;
                    CanvasZoomer.ScaleX -= 0.02;
                }
            }
            // Marking the preview event handled keeps the ScrollViewer from scrolling on the same
            // wheel turn.
            e.Handled = true;
        }

        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // While spots or rows and columns are being moved, a click only finishes that move,
            // spots taking priority, and no new selection starts.
            if (DataContext?.IsMovingSpots ?? false)
            {
                DataContext.CompleteMovingSpots();
                return;
            }
            if (DataContext?.IsMovingRC ?? false)
            {
                DataContext.CompleteMovingRC();
                return;
            }

            var p = e.GetPosition(sender as UIElement);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A left press hides the previous rectangle, but the start point is recorded for
                // any button.
                DraggingVisibility = Visibility.Hidden;
            }
            DraggingStartPoint = p;
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is not null)
            {
                // Passes the current rectangle and the release point to the model, which decides
                // what they select or do.
                this.DataContext.OperationRect = DraggingRect;
                Point p = e.GetPosition(sender as IInputElement);
                this.DataContext.OperatingPoint = p;
            }
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.DataContext is not null)
            {
                var p = e.GetPosition(sender as IInputElement);
                // The model always receives the pointer position, whether or not a button is down.
                DataContext.MousePos = p;

                if (e.LeftButton == MouseButtonState.Pressed ||
                    e.RightButton == MouseButtonState.Pressed)
                {
                    if (DraggingStartPoint.X != 0 && DraggingStartPoint.Y != 0)
                    {
                        DraggingVisibility = Visibility.Visible;
                        // Rect(Point, Point) normalises the corners, so dragging up and to the
                        // left also works. For example, start (100,200) and pointer (50,300) give
                        // X=50, Y=200, width 50, height 100.
                        DraggingRect = new Rect(DraggingStartPoint, p);
                    }
                }
            }

        }
        #endregion

        #region 字段、spots集合变化
        /// <summary>
        /// Image size used as the length of grid lines, matching the 2448 by 2448 canvas.
        /// </summary>
        int imgWidth = 2448;
        int imgHeight = 2448;
        /// <summary>
        /// Keeps canvas shapes in step with the RCs collection: new items get a line, and removed
        /// or replaced items have their linked shape taken off the canvas and the link cleared.
        /// Move actions change nothing. Any exception here is swallowed, so it never reaches the
        /// code that changed the collection.
        /// </summary>
        private void RCCollectionChanged(object s, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        foreach (LineRC item in e.NewItems)
                            AddLine(item);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        foreach (LineRC item in e.OldItems)
                        {
                            MarkerCanvas.Children.Remove(item.LinkedDisplayObject as UIElement);
                            item.LinkedDisplayObject = null;
                        }
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        foreach (LineRC item in e.OldItems)
                        {
                            MarkerCanvas.Children.Remove(item.LinkedDisplayObject as UIElement);
                            item.LinkedDisplayObject = null;
                        }
                        foreach (LineRC item in e.NewItems)
                            AddLine(item);
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        for (int i = MarkerCanvas.Children.Count - 1; i >= 0; i--)
                            if (MarkerCanvas.Children[i] is Line)
                                MarkerCanvas.Children.RemoveAt(i);
                        break;
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Does for Spots and their circles what RCCollectionChanged does for lines, with the same
        /// action mapping and the same exception swallowing.
        /// </summary>
        private void SpotsCollectionChanged(object s, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        foreach (Circle item in e.NewItems)
                            AddCircle(item);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        foreach (Circle item in e.OldItems)
                        {
                            MarkerCanvas.Children.Remove(item.LinkedDisplayObject as UIElement);
                            item.LinkedDisplayObject = null;
                        }
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        foreach (Circle item in e.OldItems)
                        {
                            MarkerCanvas.Children.Remove(item.LinkedDisplayObject as UIElement);
                            item.LinkedDisplayObject = null;
                        }
                        foreach (Circle item in e.NewItems)
                            AddCircle(item);
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        for (int i = MarkerCanvas.Children.Count - 1; i >= 0; i--)
                            if (MarkerCanvas.Children[i] is Path path && path.Data is EllipseGeometry)
                                MarkerCanvas.Children.RemoveAt(i);
                        break;
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Unsubscribes from the old model before subscribing to the new one, so only the current
        /// model's collection changes reach the canvas. Items already in the new collections at
        /// this moment get no shapes here; only later additions are drawn.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldValue = e.OldValue as ArraySelectorAutoDataModel;
            if (oldValue is not null)
            {
                oldValue.RCs.CollectionChanged -= RCCollectionChanged;
                oldValue.Spots.CollectionChanged -= SpotsCollectionChanged;
                foreach (LineRC item in oldValue.RCs)
                {
                    MarkerCanvas.Children.Remove(item.LinkedDisplayObject as UIElement);
                    item.LinkedDisplayObject = null;
                }
                foreach (Circle item in oldValue.Spots)
                {
                    MarkerCanvas.Children.Remove(item.LinkedDisplayObject as UIElement);
                    item.LinkedDisplayObject = null;
                }
            }
            var newValue = e.NewValue as ArraySelectorAutoDataModel;
            if (newValue is not null)
            {
                newValue.RCs.CollectionChanged += RCCollectionChanged;
                newValue.Spots.CollectionChanged += SpotsCollectionChanged;
            }
        }
        #endregion
    }

}
