/*
 * Hosts the calibration window for a raw scan video: the video is opened into a
 * ScanCalibratorModel, which the window binds to and asks to redraw after each change. Tracker
 * points are loaded from a file in the user's AppData folder when the window opens. They are
 * written back to the same file when it closes. Mouse moves over the image drag each anchor's
 * horizontal and vertical guides, Ctrl+wheel resizes the image, and the export button hands the
 * work to the model.
 */
using OpenCvSharp;
using System;
using System.Windows;
using System.Windows.Input;

namespace WelreDor.SPRScan;
/// <summary>
/// Interaction logic for ScanCalibrator.xaml
/// </summary>
public partial class ScanCalibrator : System.Windows.Window
{
    public ScanCalibratorModel DataModel { get; private set; }
    /// <summary>
    /// Only a path ending in sprscanraw.mov, in any letter case, is accepted; any other path throws
    /// InvalidOperationException before a VideoCapture is opened.
    /// </summary>
    public static ScanCalibrator LoadVideo(string videoPath)
    {
        if (videoPath.EndsWith("sprscanraw.mov", StringComparison.OrdinalIgnoreCase))
            return new ScanCalibrator(new ScanCalibratorModel(new VideoCapture(videoPath)));
        else throw new InvalidOperationException("File Is Not Valid");

    }
    private ScanCalibrator(ScanCalibratorModel dat)
    {
        InitializeComponent();
        string trackerPath = Environment.GetEnvironmentVariable("AppData") + "\\PlexArrayHT\\CalibrationTrackers.txt";
        DataContext = dat;
        DataModel = dat;
        // Saving on Closing writes the trackers back to the file they were loaded from, so edits
        // carry over into the next session.
        Closing += (s, e) => { DataModel.DumpTrackers(trackerPath); };
        TopClearXTracker.Click += (s, e) => { dat.TopAnchor.ClearXTrackers(); };
        TopClearYTracker.Click += (s, e) => { dat.TopAnchor.ClearYTrackers(); };
        BotClearXTracker.Click += (s, e) => { dat.BotAnchor.ClearXTrackers(); };
        BotClearYTracker.Click += (s, e) => { dat.BotAnchor.ClearYTrackers(); };

        // Assigning null first is needed because setting ItemsSource to the same collection again
        // is not a change, and the grid would not re-read the edited list.
        dat.TopAnchor.XTrackersChanged += () => { TopAnchorXTrackerGrid.ItemsSource = null; TopAnchorXTrackerGrid.ItemsSource = dat.TopAnchor.TrackPointsX; };
        dat.TopAnchor.YTrackersChanged += () => { TopAnchorYTrackerGrid.ItemsSource = null; TopAnchorYTrackerGrid.ItemsSource = dat.TopAnchor.TrackPointsY; };
        dat.BotAnchor.XTrackersChanged += () => { BotAnchorXTrackerGrid.ItemsSource = null; BotAnchorXTrackerGrid.ItemsSource = dat.BotAnchor.TrackPointsX; };
        dat.BotAnchor.YTrackersChanged += () => { BotAnchorYTrackerGrid.ItemsSource = null; BotAnchorYTrackerGrid.ItemsSource = dat.BotAnchor.TrackPointsY; };

        dat.LoadTrackers(trackerPath);
        // The grids are rebound here as well, so they show the loaded lists whether or not loading
        // raised the change events.
        TopAnchorXTrackerGrid.ItemsSource = null;
        TopAnchorYTrackerGrid.ItemsSource = null;
        BotAnchorXTrackerGrid.ItemsSource = null;
        BotAnchorYTrackerGrid.ItemsSource = null;
        TopAnchorXTrackerGrid.ItemsSource = dat.TopAnchor.TrackPointsX;
        TopAnchorYTrackerGrid.ItemsSource = dat.TopAnchor.TrackPointsY;
        BotAnchorXTrackerGrid.ItemsSource = dat.BotAnchor.TrackPointsX;
        BotAnchorYTrackerGrid.ItemsSource = dat.BotAnchor.TrackPointsY;
        dat.RefreshImg();
    }

    private void ImgMainDisplay_MouseMove(object sender, MouseEventArgs e)
    {
        var loc = e.GetPosition(ImgMainDisplay);
        // The cursor becomes 0–1 ratios of the shown image size, so guides track the image at any
        // zoom: 300 px into a 600 px wide image gives 0.5.
        var xr = loc.X / ImgMainDisplay.ActualWidth;
        var yr = loc.Y / ImgMainDisplay.ActualHeight;
        Point2d loc2 = new(xr, yr);
        ScanCalibratorModel.ScanCalibratorAnchorModel selected = null;
        // A nearby horizontal guide wins over a vertical one, and when several anchors are close
        // the last one in AllAnchors is taken.
        foreach (var item in DataModel.AllAnchors)
            if (item.IsCloseY(loc2))
                selected = item;
        if (selected != null)
        {
            Cursor = Cursors.SizeNS;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                selected.CurrentAnchorRatioYCent = loc2.Y;
                DataModel.RefreshImg();
                return;
            }
        }
        else
        {
            foreach (var item in DataModel.AllAnchors)
                if (item.IsCloseX(loc2))
                    selected = item;
            if (selected != null)
            {
                Cursor = Cursors.SizeWE;
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    selected.CurrentAnchorRatioXCent = loc2.X;
                    DataModel.RefreshImg();
                    return;
                }
            }
            else Cursor = Cursors.Arrow;
        }
    }

    private void ExportCalibrationClick(object sender, RoutedEventArgs e)
    {
        try
        {
            DataModel.ExportCalibration();
            MessageBox.Show("CalibrationExported");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }

    }

    private void ImgMainDisplay_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            // One notch scales the width by 1.1 or by 1/1.1, so a step in and a step out give back
            // the same width; a zero Delta counts as zooming out.
            var newWidth = ImgMainDisplay.ActualWidth * (e.Delta > 0 ? 1.1 : 0.9090909090909091);
            ImgMainDisplay.Width = newWidth;
            // Height follows the model's aspect ratio, e.g. width 1000 with a 1920×1080 model
            // gives 562.5.
            ImgMainDisplay.Height = newWidth * DataModel.Height / DataModel.Width;
            // Marking the event handled keeps ancestors, such as a scroll viewer, from also acting
            // on this wheel turn.
            e.Handled = true;
        }
    }
}
