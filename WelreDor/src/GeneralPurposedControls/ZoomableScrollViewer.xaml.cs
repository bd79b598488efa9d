/*
 * Lets the mouse wheel zoom the scroll viewer's content around the cursor and a middle-button or
 * Control drag pan it. Zooming sets the content's Width and Height, then moves the scroll offsets
 * so the point under the cursor stays put. Panning shifts the offsets by the mouse movement since
 * the previous move. The last mouse position is shared state, and every middle-button or Alt press
 * and release clears it, so a new drag starts without a jump.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelreDor.GeneralPurposedControls;

/// <summary>
/// ZoomableScrollViewer.xaml 的交互逻辑
/// </summary>
public partial class ZoomableScrollViewer : ScrollViewer
{
    public ZoomableScrollViewer()
    {
        InitializeComponent();
    }
    private void ScrollContentPresenter_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var contentPresenter = sender as ScrollContentPresenter;
        if (Content is FrameworkElement frameworkElement)
        {
            var previousAcutalWidth = frameworkElement.ActualWidth;
            var prevoiusActualHeigh = frameworkElement.ActualHeight;
            // Width grows by the wheel delta in pixels and height keeps the aspect ratio: 800×600
            // with a delta of 120 becomes 920×690.
            var newWidth = frameworkElement.ActualWidth + e.Delta;
            var newHeight = frameworkElement.ActualHeight * (newWidth / previousAcutalWidth);
            if (newWidth > 5000) return;
            // Sizes must lie strictly inside the element's Min/Max limits; if not, the event stays
            // unhandled and the wheel scrolls normally.
            if (newHeight > frameworkElement.MinHeight && newHeight < frameworkElement.MaxHeight && newHeight > 0
                && newWidth > frameworkElement.MinWidth && newWidth < frameworkElement.MaxWidth && newWidth > 0)
            {
                var curentElementMousePos = Mouse.GetPosition(frameworkElement);
                var pos = Mouse.GetPosition(contentPresenter);
                var xRatio = curentElementMousePos.X / previousAcutalWidth;
                var yRatio = curentElementMousePos.Y / prevoiusActualHeigh;
                frameworkElement.Width = newWidth;
                frameworkElement.Height = newHeight;
                UpdateLayout();
                // The cursor's ratio within the content, times the new size, minus its spot in the
                // viewport gives the offset that keeps that point under the cursor: ratio 0.5, new
                // width 920 and viewport X 200 give 260.
                var targetHorizontalOffset = newWidth * xRatio - pos.X;
                var targetVericalOffset = newHeight * yRatio - pos.Y;
                if (targetHorizontalOffset > 0 && targetHorizontalOffset < ScrollableWidth)
                    ScrollToHorizontalOffset(targetHorizontalOffset);
                if (targetVericalOffset > 0 && targetVericalOffset < ScrollableHeight)
                    ScrollToVerticalOffset(targetVericalOffset);
                e.Handled = true;
            }
        }
    }
    private Point? previousPosition;
    private void ScrollViewer_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.MiddleButton == MouseButtonState.Pressed || Keyboard.Modifiers == ModifierKeys.Control)
        {
            var curPos = e.GetPosition(this);
            // The first move of a drag only records the position; after that, moving the mouse 10
            // px right lowers the horizontal offset by 10, so the content follows the cursor.
            if (previousPosition.HasValue)
            {
                var lastH = ScrollInfo.HorizontalOffset;
                var lastV = ScrollInfo.VerticalOffset;
                ScrollToHorizontalOffset(lastH - curPos.X + previousPosition.Value.X);
                ScrollToVerticalOffset(lastV - curPos.Y + previousPosition.Value.Y);
                e.Handled = true;
            }
            previousPosition = curPos;
        }
        else previousPosition = null;
    }

    private void ScrollViewer_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt)
        {
            previousPosition = null;
            e.Handled = true;
        }
    }

    private void ScrollViewer_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt)
        {
            previousPosition = null;
            e.Handled = true;
        }
    }

    private void ScrollViewer_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle)
        {
            previousPosition = null;
            e.Handled = true;
        }
    }

    private void ScrollViewer_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle)
        {
            previousPosition = null;
            e.Handled = true;
        }
    }

}
