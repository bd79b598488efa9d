// Stand-in for ScottPlot.WPF (ScottPlot.WPF.WpfPlotBase), written from this repo's callers, on ScottPlot 5.1.59.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot.Interactivity;
using ScottPlot.Interactivity.UserActions;
using SkiaSharp;
using WpfKey = System.Windows.Input.Key;
using WpfMouseButton = System.Windows.Input.MouseButton;

namespace ScottPlot.WPF
{
    /// <summary>
    /// A control that shows a ScottPlot Plot. The plot is drawn by ScottPlot (SkiaSharp) straight
    /// into a bitmap of the control's size, on Refresh and whenever the size changes. Mouse and
    /// keyboard input go to ScottPlot's own UserInputProcessor, which gives the usual ScottPlot
    /// handling: left-drag pans, right-drag and the wheel zoom, middle-click autoscales, and a
    /// right-click opens Menu. This runs in the class handlers, so handlers attached to the
    /// control's mouse events see the axis limits after the pan or zoom. Positions are in
    /// device-independent pixels, so Plot.GetCoordinates takes e.GetPosition(control) as it is.
    /// </summary>
    public abstract class WpfPlotBase : Control, IPlotControl
    {
        private WriteableBitmap _bitmap;

        protected WpfPlotBase()
        {
            Multiplot = new Multiplot();
            Reset(new Plot());
            UserInputProcessor = new UserInputProcessor(this);
            Menu = new WpfPlotMenu(this);
        }

        /// <summary>The plot shown: the first plot of Multiplot.</summary>
        public Plot Plot => Multiplot.GetPlot(0);

        public IMultiplot Multiplot { get; set; }

        public UserInputProcessor UserInputProcessor { get; }

        public IPlotMenu Menu { get; set; }

        /// <summary>No GPU context: the plot is drawn on the CPU.</summary>
        public GRContext GRContext => null;

        /// <summary>Pixels per device-independent pixel of the drawn image; always 1 here.</summary>
        public float DisplayScale { get; set; } = 1;

        public float DetectDisplayScale() => DisplayScale;

        public void Reset() => Reset(new Plot());

        /// <summary>Shows the given plot from now on; the caller keeps owning it.</summary>
        public void Reset(Plot plot)
        {
            Multiplot.Reset(plot);
            plot.PlotControl = this;
        }

        /// <summary>Draws the plot again at the control's current size.</summary>
        public void Refresh()
        {
            int width = (int)ActualWidth;
            int height = (int)ActualHeight;
            if (width < 1 || height < 1)
                return;
            if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            _bitmap.Lock();
            try
            {
                var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
                    Multiplot.Render(surface);
                _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                _bitmap.Unlock();
            }
            InvalidateVisual();
        }

        public void ShowContextMenu(Pixel position) => Menu?.ShowContextMenu(position);

        public void SetCursor(Cursor cursor)
        {
            Cursor = cursor switch
            {
                ScottPlot.Cursor.Arrow => Cursors.Arrow,
                ScottPlot.Cursor.No => Cursors.No,
                ScottPlot.Cursor.Wait => Cursors.Wait,
                ScottPlot.Cursor.Hand => Cursors.Hand,
                ScottPlot.Cursor.Cross => Cursors.Cross,
                ScottPlot.Cursor.SizeAll => Cursors.SizeAll,
                ScottPlot.Cursor.SizeNorthSouth => Cursors.SizeNS,
                ScottPlot.Cursor.SizeWestEast => Cursors.SizeWE,
                _ => Cursors.Arrow,
            };
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The transparent fill makes the whole area take mouse input before the first drawing.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            if (_bitmap != null)
                drawingContext.DrawImage(_bitmap, new Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight));
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            Refresh();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            Keyboard.Focus(this);
            var pixel = GetPixel(e);
            switch (e.ChangedButton)
            {
                case WpfMouseButton.Left:
                    UserInputProcessor.Process(new LeftMouseDown(pixel));
                    break;
                case WpfMouseButton.Right:
                    UserInputProcessor.Process(new RightMouseDown(pixel));
                    break;
                case WpfMouseButton.Middle:
                    UserInputProcessor.Process(new MiddleMouseDown(pixel));
                    break;
            }
            CaptureMouse();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            var pixel = GetPixel(e);
            switch (e.ChangedButton)
            {
                case WpfMouseButton.Left:
                    UserInputProcessor.Process(new LeftMouseUp(pixel));
                    break;
                case WpfMouseButton.Right:
                    UserInputProcessor.Process(new RightMouseUp(pixel));
                    break;
                case WpfMouseButton.Middle:
                    UserInputProcessor.Process(new MiddleMouseUp(pixel));
                    break;
            }
            ReleaseMouseCapture();
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            UserInputProcessor.Process(new MouseMove(GetPixel(e)));
            base.OnMouseMove(e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            var pixel = GetPixel(e);
            if (e.Delta > 0)
                UserInputProcessor.Process(new MouseWheelUp(pixel));
            else
                UserInputProcessor.Process(new MouseWheelDown(pixel));
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            UserInputProcessor.Process(new KeyDown(GetKey(e.Key)));
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            UserInputProcessor.Process(new KeyUp(GetKey(e.Key)));
            base.OnKeyUp(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            UserInputProcessor.ProcessLostFocus();
            base.OnLostKeyboardFocus(e);
        }

        private Pixel GetPixel(MouseEventArgs e)
        {
            var position = e.GetPosition(this);
            return new Pixel((float)position.X, (float)position.Y);
        }

        private static ScottPlot.Interactivity.Key GetKey(WpfKey key) => key switch
        {
            WpfKey.LeftAlt or WpfKey.RightAlt or WpfKey.System => StandardKeys.Alt,
            WpfKey.LeftShift or WpfKey.RightShift => StandardKeys.Shift,
            WpfKey.LeftCtrl or WpfKey.RightCtrl => StandardKeys.Control,
            WpfKey.Up => StandardKeys.Up,
            WpfKey.Down => StandardKeys.Down,
            WpfKey.Left => StandardKeys.Left,
            WpfKey.Right => StandardKeys.Right,
            _ => new ScottPlot.Interactivity.Key(key.ToString()),
        };
    }
}
