/*
 * Turns mouse input on the displayed image into edits on an ArraySelectorDataModel taken from the
 * DataContext. Positions are converted between three spaces: display pixels, ratios from 0 to 1,
 * and full-size pixels. A press picks one gesture: dragging an unlocked grid corner, moving the
 * selected spots, or drawing a selection rectangle. Mouse moves then update the model for that
 * gesture, and release commits or clears it. Double-clicks choose and lock the operation grid,
 * Ctrl+wheel resizes the selected spots, and a right-click sets the operation point.
 */
using CommunityToolkit.Mvvm.Input;
using OpenCvSharp;
using WeltaDor;
using Rect = OpenCvSharp.Rect;
using Math = System.Math;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelreDor
{
    /// <summary>
    /// Interaction logic for ArraySelectorImage.xaml
    /// </summary>
    public partial class ArraySelectorImage : Image
    {
        public ArraySelectorImage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Checks the four corners of each unlocked grid, converted to display pixels, and returns
        /// the first grid and corner index within 5 pixels of the mouse. Locked grids are skipped,
        /// so their corners can't be grabbed. Returns null when no corner is that close.
        /// </summary>
        private (PartialGrid, int)? IsMouseOnGrid(Point mousePos)
        {
            foreach (var grid in DataModel.PartialGrids)
            {
                if (grid.IsLocked)
                {
                    continue;
                }
                for (int i = 0; i < 4; i++)
                {
                    var ptOnImage = grid[i];
                    var ptOnScreen = FullSizeToDisplay(ptOnImage);
                    var v = mousePos - ptOnScreen;
                    if (v.Length < 5)
                    {
                        return (grid, i);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Converts the mouse to full-size pixels and returns the first unlocked grid for which the
        /// grid &gt; point operator holds. Returns null when there is no model or no match.
        /// Double-click uses this to choose the operation grid.
        /// </summary>
        private PartialGrid? IsMouseInGrid(Point mousePos)
        {
            if (DataModel is null)
            {
                return null;
            }
            var mousePosOnImage = DisplayToFullSize(mousePos);
            foreach (var grid in DataModel.PartialGrids)
            {
                if (grid.IsLocked)
                {
                    continue;
                }
                if (grid > mousePosOnImage)
                {
                    return grid;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first spot within 20 display pixels of the mouse, searching only the
        /// selected spots when selectedSpotOnly is true. Spot positions are stored as ratios and
        /// converted to display pixels before the distance is measured.
        /// </summary>
        private SampleSpotDisplayModel? IsMouseCloseToSpot(Point mousePos, bool selectedSpotOnly = false)
        {
            if (DataModel is null)
            {
                return null;
            }
            foreach (var spot in selectedSpotOnly ? DataModel.SampleSpotsSelectedEnumerable : DataModel.SampleSpotsEnumerable)
            {
                var spotOnDisplay = RatioToDisplay(new Point2d(spot.RatioPositionX, spot.RatioPositionY));
                var delta = (mousePos - spotOnDisplay).Length;
                if (delta < 20)
                {
                    return spot;
                }
            }
            return null;
        }

        /// <summary>
        /// Ratio space is shared by the three coordinate spaces. Full-size is the ratio times 2448
        /// on both axes, and display is the ratio times ActualWidth or ActualHeight. Example:
        /// (300,150) on a 600x300 control gives ratio (0.5,0.5), which is full-size (1224,1224).
        /// </summary>
        private Point2d FullSizeToRatio(OpenCvSharp.Point pt) => new Point2d(pt.X / 2448.0, pt.Y / 2448.0);
        private Point RatioToDisplay(Point2d pt) => new Point(ActualWidth * pt.X, ActualHeight * pt.Y);
        private Point2d DisplayToRatio(Point pt) => new Point2d(pt.X / ActualWidth, pt.Y / ActualHeight);
        private OpenCvSharp.Point RatioToFullSize(Point2d pt) => new OpenCvSharp.Point(2448.0 * pt.X, 2448.0 * pt.Y);
        private OpenCvSharp.Point DisplayToFullSize(Point pt) => RatioToFullSize(DisplayToRatio(pt));
        private Point FullSizeToDisplay(OpenCvSharp.Point pt) => RatioToDisplay(FullSizeToRatio(pt));

        /// <summary>
        /// Looked up from DataContext on every access, so it is null whenever the context is not an
        /// ArraySelectorDataModel; the handlers check for that.
        /// </summary>
        private ArraySelectorDataModel? DataModel => DataContext as ArraySelectorDataModel;

        private void Image_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only Ctrl+wheel resizes spots, and only when the pointer is near a selected spot;
            // otherwise the event is left for normal wheel handling.
            if (Keyboard.Modifiers == ModifierKeys.Control &&
                DataModel is not null &&
                DataModel.SelectedSpotsChangeSizeCommand.CanExecute(e.Delta))
            {
                var mousePos = Mouse.GetPosition(this);
                if (IsMouseCloseToSpot(mousePos, true) is null)
                {
                    return;
                }
                // The delta is scaled before use: a delta of 120 becomes 0.001, and -120 becomes
                // -0.001.
                DataModel.SelectedSpotsChangeSizeCommand.Execute(e.Delta / 120000.0);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Set on left press when a grid corner is hit. While it is set, a move drags that corner,
        /// ahead of any other gesture. Cleared on release and on double-click.
        /// </summary>
        private (PartialGrid, int)? lastActivatedGrid = null;

        /// <summary>
        /// Start of a drag in ratio space. Its default value of zero means no drag is in progress,
        /// and release resets it to that.
        /// </summary>
        private Point2d draggingStartPoint;
        /// <summary>
        /// True when the press landed on the operation grid or, with no operation grid, near a
        /// selected spot, so the drag moves spots instead of drawing a rectangle.
        /// </summary>
        private bool isMovingSpots = false;

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (DataModel is not null)
            {
                var pos = e.GetPosition(this);
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (lastActivatedGrid is not null)
                    {
                        // Writes the corner back in full-size pixels through the grid's indexer,
                        // so the corner follows the mouse.
                        lastActivatedGrid.Value.Item1[lastActivatedGrid.Value.Item2] = DisplayToFullSize(pos);
                        return;
                    }
                    else if (draggingStartPoint.X != 0 && draggingStartPoint.Y != 0)
                    {
                        var pr = DisplayToRatio(pos);
                        // The drag offset is published only if the model also reports
                        // IsMovingSpots; otherwise the drag falls through to drawing a rectangle.
                        if (isMovingSpots && DataModel.IsMovingSpots)
                        {
                            DataModel.MovingSpotsDelta = pr - draggingStartPoint;
                            return;
                        }
                        // Normalises the rectangle so a drag in any direction gives a positive
                        // size. With a start X of 0.6 and a current X of 0.2, r is 0.2 and w is
                        // 0.6 + 0.2 - 0.4 = 0.4.
                        var r = Math.Min(draggingStartPoint.X, pr.X);
                        var t = Math.Min(draggingStartPoint.Y, pr.Y);
                        var w = draggingStartPoint.X + pr.X - r * 2;
                        var h = draggingStartPoint.Y + pr.Y - t * 2;
                        DataModel.DraggingRect = new Rect2d(r, t, w, h);
                        return;
                    }
                }
                else
                {
                    // With no button held, the cursor shows the available action: a diagonal
                    // resize cursor over a corner (NWSE for indices 0 and 1, NESW for 2 and 3) or
                    // SizeAll where a press would move spots.
                    var ret = IsMouseOnGrid(pos);
                    if (ret is not null)
                    {
                        switch (ret.Value.Item2)
                        {
                            case 0:
                            case 1:
                                Cursor = Cursors.SizeNWSE;
                                break;
                            case 2:
                            case 3:
                                Cursor = Cursors.SizeNESW;
                                break;
                            default:
                                Cursor = Cursors.Arrow;
                                break;
                        }
                    }
                    else
                    {
                        if (DataModel.OperationGrid is not null &&
                            DataModel.OperationGrid > DisplayToFullSize(pos))
                        {
                            Cursor = Cursors.SizeAll;
                        }
                        else if (DataModel.OperationGrid is null && IsMouseCloseToSpot(pos , true) is not null)
                        {
                            Cursor = Cursors.SizeAll;
                        }
                        else
                        {
                            Cursor = Cursors.Arrow;
                        }
                    }
                }
            }
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataModel is null)
            {
                return;
            }
            // A single click only records the starting state. The model changes through the later
            // move and release.
            if (e.ClickCount == 1)
            {
                var pos = e.GetPosition(this);
                lastActivatedGrid = IsMouseOnGrid(pos);
                if (lastActivatedGrid is null)
                {
                    if (DataModel.OperationGrid is not null &&
                        DataModel.OperationGrid > DisplayToFullSize(pos))
                    {
                        isMovingSpots = true;
                        draggingStartPoint = DisplayToRatio(pos);
                    }
                    else if (DataModel.OperationGrid is null && IsMouseCloseToSpot(pos, true) is not null)
                    {
                        isMovingSpots = true;
                        draggingStartPoint = DisplayToRatio(pos);
                    }
                    else
                    {
                        draggingStartPoint = DisplayToRatio(pos);
                    }

                }
            }
            else if (e.ClickCount == 2)
            {
                // Double-clicking a grid makes it the operation grid, and double-clicking it again
                // locks it and clears the selection. Double-clicking outside every unlocked grid
                // just clears the operation grid.
                lastActivatedGrid = null;
                if (DataModel is not null)
                {
                    var mousePos = e.GetPosition(this);
                    var grid = IsMouseInGrid(mousePos);
                    if (grid is null)
                    {
                        DataModel.OperationGrid = null;
                        return;
                    }
                    if (DataModel.OperationGrid == grid)
                    {
                        grid.IsLocked = true;
                        DataModel.OperationGrid = null;
                    }
                    else
                    {
                        DataModel.OperationGrid = grid;
                    }
                }
            }
        }

        private void Image_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizes wider than 5000 are ignored. Otherwise both dimensions of RenderSize take the
            // new width.
            if (e.NewSize.Width > 5000)
            {
                return;
            }
            if (DataModel is not null)
            {
                DataModel.RenderSize = new Size(e.NewSize.Width, e.NewSize.Width);
            }
        }

        private void Image_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The operation point is stored as a ratio, so it does not depend on the control's
            // size.
            var pos = DisplayToRatio(e.GetPosition(this));
            if (DataModel is not null)
            {
                DataModel.OperationPoint = pos;
            }
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Commit runs only when a drag was recorded. The start point is reset first, then the
            // rectangle command runs with true when Ctrl is held. The rectangle is cleared,
            // pending spot moves are applied, and the move delta is zeroed.
            if (draggingStartPoint.X != 0 && draggingStartPoint.Y != 0)
            {
                draggingStartPoint = new Point2d();
                if (DataModel is not null)
                {
                    if (DataModel.ExcuteDraggingRectCommand.CanExecute(null))
                    {
                        if (Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            DataModel.ExcuteDraggingRectCommand.Execute(true);
                        }
                        else
                        {
                            DataModel.ExcuteDraggingRectCommand.Execute(null);
                        }
                    }
                    DataModel.DraggingRect = new();
                    if (isMovingSpots && DataModel.ApplyMovingSpotsCommand.CanExecute(null))
                    {
                        DataModel.ApplyMovingSpotsCommand.Execute(null);
                    }
                    DataModel.MovingSpotsDelta = new();
                }
            }
            // Reset on every release, including releases where no drag was recorded.
            isMovingSpots = false;
            lastActivatedGrid = null;
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            // Ends any drag: clears the spot-move flag, the start point, and the selection
            // rectangle and move delta in the model.
            isMovingSpots = false;
            draggingStartPoint = new Point2d();
            if (DataModel is not null)
            {
                DataModel.DraggingRect = new();
                DataModel.MovingSpotsDelta = new();
            }
        }
    }
}
