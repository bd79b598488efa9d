/*
 * Holds a scan calibration session: frames decoded from a video, two anchors whose positions over
 * the frame index come from curves refitted to user-marked points, and the geometry derived from
 * them. The constructor shows the first frame at once and decodes the rest on a background task
 * into ImageSmall. Setting CurrentFrameID moves both anchors to that frame and calls RefreshImg,
 * which redraws the adjusted frame with anchor marks and the detection rectangle into
 * RefreshBitmapSource. Every derived value is recomputed on each read from the anchors' current
 * positions, so it depends on the selected frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WeltaDor;
using OpenCvSharp;
using Point = System.Windows.Point;
using Rect = OpenCvSharp.Rect;
using Size = OpenCvSharp.Size;

namespace WelreDor.SPRScan;

public class ScanCalibratorModel : INotifyPropertyChanged
{
    /// <summary>
    /// Writes a tab-separated table to the PositionCalibration file under AppData: first the frame
    /// width, then one row for each frame from 0 to 349. Each row comes from setting
    /// CurrentFrameID, so every value is evaluated at that frame and each step also redraws the
    /// image. The frame selected before the call is restored at the end. The target folder must
    /// already exist, because StreamWriter does not create folders.
    /// </summary>
    public void ExportCalibration()
    {
        using var tw = new StreamWriter(Environment.GetEnvironmentVariable("AppData") + @"\PlexArrayHT\PositionCalibration");
        int oldFrm = CurrentFrameID;
        tw.WriteLine( Width);
        for (int frame = 0; frame < 350; frame++)
        {
            CurrentFrameID = frame;
            var dr = DetectionAreaRect;
            // Half the vision width in Y ratio units. The row's first two columns are the pixel
            // rows MatrixCentY ∓ tmp times Height, truncated; for example, 0.5 ∓ 0.25 at Height
            // 480 gives 120 and 360.
            var tmp = RatioPerMmY * VisionWidthMm / 2;
            tw.Write( (int)((MatrixCentY - tmp)*Height));
            tw.Write('\t');
            tw.Write( (int)((MatrixCentY + tmp)*Height));
            tw.Write('\t');
            tw.Write($"{VisionWidthMm:F2}mm");
            tw.Write('\t');
            // OpenCvSharp's Bottom and Right are Top+Height and Left+Width, so they lie one past
            // the last pixel.
            tw.Write( dr.Top);
            tw.Write('\t');
            tw.Write( dr.Bottom);
            tw.Write('\t');
            tw.Write( dr.Left);
            tw.Write('\t');
            tw.Write( dr.Right);
            tw.Write('\t');
            tw.Write($"{CurrentArmPosition:F2}mm");
            tw.Write('\t');
            tw.Write($"{SprAngleDegree:F4}d");
            tw.Write('\t');
            tw.Write($"{DetectionWidth:F3}mm");
            tw.Write('\t');
            tw.Write($"{DetectionHeight:F3}mm");
            tw.Write('\t');
            tw.Write($"{SprAngleCos:F8}");
            
            tw.WriteLine();
        }

        CurrentFrameID = oldFrm;
    }
    /// <summary>
    /// The initial flat curves place the top anchor near the top-right and the bottom anchor near
    /// the bottom-left, as fractions of the frame.
    /// </summary>
    public ScanCalibratorAnchorModel TopAnchor { get; init; } = new() { InitX = 0.85, InitY = 0.15 };
    public ScanCalibratorAnchorModel BotAnchor { get; init; } = new() { InitX = 0.15, InitY = 0.85 };
    public List<ScanCalibratorAnchorModel> AllAnchors { get; init; } = new();
    /// <summary>
    /// Captures the instances present when the constructor runs. Anchors assigned to TopAnchor or
    /// BotAnchor in an object initializer arrive later and are not in this list.
    /// </summary>
    private void AnchorInit()
    {
        AllAnchors.Add(TopAnchor);
        AllAnchors.Add(BotAnchor);
    }

    /// <summary>
    /// Reads the layout DumpTrackers writes: a header (TX, TY, BX or BY), a coefficient line, then
    /// "frame value" lines. The existing points are cleared first.
    /// </summary>
    public void LoadTrackers(string url)
    {
        TopAnchor.ClearXTrackers();TopAnchor.ClearYTrackers();
        BotAnchor.ClearXTrackers();BotAnchor.ClearYTrackers();

        try
        {
            using var sr = File.OpenText(url);
            SortedList<int, double> trackTmp = null;
            while (!sr.EndOfStream)
            {
                var tmp = sr.ReadLine();
                switch (tmp)
                {
                    case "TX":
                        trackTmp = TopAnchor.TrackPointsX;
                        // The coefficients are set as read, and the points below are added
                        // straight to the list without a refit, so the saved curve stays in force
                        // until a point is edited.
                        TopAnchor.LoadX(sr.ReadLine());
                        break;
                    case "TY":
                        trackTmp = TopAnchor.TrackPointsY;
                        TopAnchor.LoadY(sr.ReadLine());
                        break;
                    case "BX":
                        trackTmp = BotAnchor.TrackPointsX;
                        BotAnchor.LoadX(sr.ReadLine());
                        break;
                    case "BY":
                        trackTmp = BotAnchor.TrackPointsY;
                        BotAnchor.LoadY(sr.ReadLine());
                        break;
                    // Only closes a block. Data lines after it still go to the last selected list.
                    case "EndOfTracker":
                        break;
                    // A data line before any header leaves trackTmp null, and a duplicate frame
                    // makes SortedList.Add throw. Either case ends the load through the catch
                    // below.
                    default:
                        var nn = tmp.Split(' ');
                        int frm = int.Parse(nn[0]);
                        double pt = double.Parse(nn[1]);
                        trackTmp.Add(frm, pt);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // Any parse or I/O error stops reading. Points and coefficients loaded so far are
            // kept.
            MessageBox.Show(ex.Message);
        }
        finally
        {
            // Runs on failure too, so the view shows whatever was loaded.
            RefreshImg();
        }
    }

    /// <summary>
    /// For each curve, writes its header, its coefficients in the a b c order that PhraseEquation
    /// reads back, one line per point in ascending frame order, and EndOfTracker. Numbers use the
    /// current culture, as the parsing in LoadTrackers does.
    /// </summary>
    public void DumpTrackers(string url)
    {
        try
        {
            using var tw = new StreamWriter(url);
            (double, double, double) tmp;
            tw.WriteLine("TX");
            tmp = TopAnchor.EquationX;
            tw.WriteLine($"{tmp.Item1} {tmp.Item2} {tmp.Item3}");
            foreach (var vk in TopAnchor.TrackPointsX)
            {
                tw.WriteLine($"{vk.Key} {vk.Value}");
            }
            tw.WriteLine("EndOfTracker");
            
            tw.WriteLine("TY");
            tmp = TopAnchor.EquationY;
            tw.WriteLine($"{tmp.Item1} {tmp.Item2} {tmp.Item3}");
            foreach (var vk in TopAnchor.TrackPointsY)
            {
                tw.WriteLine($"{vk.Key} {vk.Value}");
            }
            tw.WriteLine("EndOfTracker");
            
            tw.WriteLine("BX");
            tmp = BotAnchor.EquationX;
            tw.WriteLine($"{tmp.Item1} {tmp.Item2} {tmp.Item3}");
            foreach (var vk in BotAnchor.TrackPointsX)
            {
                tw.WriteLine($"{vk.Key} {vk.Value}");
            }
            tw.WriteLine("EndOfTracker");
            
            tw.WriteLine("BY");
            tmp = BotAnchor.EquationY;
            tw.WriteLine($"{tmp.Item1} {tmp.Item2} {tmp.Item3}");
            foreach (var vk in BotAnchor.TrackPointsY)
            {
                tw.WriteLine($"{vk.Key} {vk.Value}");
            }
            tw.WriteLine("EndOfTracker");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }
    private double _Contrast = 1d;

    /// <summary>
    /// Gain used in ExchangeImg. Setting it redraws at once but raises no PropertyChanged.
    /// </summary>
    public double Contrast
    {
        get => _Contrast;
        set
        {
            _Contrast = value;
            RefreshImg();
        }
    }
    /// <summary>
    /// Target mean: ExchangeImg shifts pixels so the frame mean lands on this value.
    /// </summary>
    private double _Bright = 128d;

    public double Bright
    {
        get => _Bright;
        set
        {
            _Bright = value;
            RefreshImg();
        }
    }

    /// <summary>
    /// Physical detection size in mm. Combined with the per-mm ratios, it sets the drawn and
    /// exported rectangle.
    /// </summary>
    public double DetectionWidth { get; set; } = 14.2;
    public double DetectionHeight { get; set; } = 14.2;
    public double HorizontalGapPerSpot { get; set; } = 0.29;
    public double VerticalGapPerSpot { get; set; } = 0.35;
    /// <summary>
    /// Spot grid size. Gap counts are one fewer: 48 columns give 47 horizontal gaps.
    /// </summary>
    public int NRow { get; set; } = 36;
    public int NCol { get; set; } = 48;
    public int NVGap => NRow - 1;
    public int NHGap => NCol - 1;
    /// <summary>
    /// Grid positions of the anchors. With the defaults the column difference is 47 and the row
    /// difference is -35.
    /// </summary>
    public int TopAnchorR { get; set; } = 0;
    public int TopAnchorC { get; set; } = 48 - 1;
    public int BotAnchorC { get; set; } = 0;
    public int BotAnchorR { get; set; } = 36 - 1;
    /// <summary>
    /// One gap's mm divided by one gap's frame fraction. With the initial anchors, RatioPerGapX is
    /// 0.7/47 ≈ 0.01489, giving 0.29/0.01489 ≈ 19.47 mm.
    /// </summary>
    public double VisionWidthMm => HorizontalGapPerSpot / RatioPerGapX;
    public double VisionHeightMm => VerticalGapPerSpot / RatioPerGapY;


    /// <summary>
    /// Math.Acos returns NaN when this ratio is outside [-1, 1]. With the initial anchors it is
    /// 0.05714/0.05136 ≈ 1.113.
    /// </summary>
    public double SprAngleCos => RatioPerMmY / RatioPerMmX;
    public double SprAngleArch => Math.Acos(RatioPerMmY / RatioPerMmX);
    public double SprAngleDegree => SprAngleArch * 180d / Math.PI;

    /// <summary>
    /// Frame fraction per grid gap, taken from the anchors' fitted positions. The Y form divides by
    /// -35 with the defaults: (0.15 - 0.85)/(-35) = 0.02. Equal anchor columns or rows divide by
    /// zero.
    /// </summary>
    public double RatioPerGapX => (TopAnchor.CurrentRatioXCent - BotAnchor.CurrentRatioXCent) / (TopAnchorC - BotAnchorC);
    public double RatioPerGapY => (TopAnchor.CurrentRatioYCent - BotAnchor.CurrentRatioYCent) / (TopAnchorR - BotAnchorR);
    public double RatioPerMmX => RatioPerGapX / HorizontalGapPerSpot;
    public double RatioPerMmY => RatioPerGapY / VerticalGapPerSpot;

    /// <summary>
    /// Each anchor is weighted by the distance from the other anchor's column to the middle gap. With the
    /// defaults both weights are 23.5 of 47, giving the plain mean (0.85 + 0.15)/2 = 0.5.
    /// </summary>
    public double MatrixCentX =>
        (TopAnchor.CurrentRatioXCent * (NHGap / 2d - BotAnchorC) +
         BotAnchor.CurrentRatioXCent * (TopAnchorC - NHGap / 2d)) / (TopAnchorC - BotAnchorC);

    /// <summary>
    /// Same scheme for rows, with weights of 17.5 out of 35 under the defaults.
    /// </summary>
    public double MatrixCentY =>
        (TopAnchor.CurrentRatioYCent * (BotAnchorR - NVGap / 2d) +
         BotAnchor.CurrentRatioYCent * (NVGap / 2d - TopAnchorR)) / (BotAnchorR - TopAnchorR);

    /// <summary>
    /// Half the detection size as a frame fraction: 14.2 × 0.05136 / 2 ≈ 0.365 of the width with
    /// the initial anchors.
    /// </summary>
    public double RatioHalfDetectionX => DetectionWidth * RatioPerMmX / 2d;
    public double RatioHalfDetectionY => DetectionHeight * RatioPerMmY / 2d;

    /// <summary>
    /// Set from the video's frame rate, so the frame index counts as steps. Frame 60 at 30 fps
    /// gives 2 mm, and a rate of 0 divides by zero.
    /// </summary>
    public double StepsPerMM { get; private set; }
    public double CurrentArmPosition => CurrentFrameID * 1d / StepsPerMM;
    private int _CurrentFrameID = -1;

    public int CurrentFrameID
    {
        get => _CurrentFrameID;
        set
        {
            // Equal values return early, with no redraw and no notifications.
            if (value == _CurrentFrameID) return;

            _CurrentFrameID = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentFrameID)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentArmPosition)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SprAngleDegree)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SprAngleArch)));
            // Anchors receive the frame index, not mm, so their curves are functions of frame
            // number. The angle notifications above follow because the anchors move.
            TopAnchor.CurrentArmPosition = value;
            BotAnchor.CurrentArmPosition = value;
            RefreshImg();
        }
    }

    /// <summary>
    /// Filled by the constructor's background task, so Count grows while the video loads.
    /// </summary>
    private IReadOnlyList<Mat> ImageSmall;

    public void RefreshImg()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SprAngleDegree)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SprAngleArch)));
        // Frames not yet decoded are skipped, and the previous image stays on screen.
        Mat frame = null;
        lock (ImageSmall)
            if (_CurrentFrameID < ImageSmall.Count)
                frame = ImageSmall[_CurrentFrameID];
        if (frame != null)
            ExchangeImg(frame);
    }

    /// <summary>
    /// Each half-size is truncated before doubling, so the size is always even. For example, Width
    /// 640, centre 0.5 and half ratio 0.365 give cX 320, w 233, left 87 and width 466.
    /// </summary>
    public Rect DetectionAreaRect
    {
        get
        {
            int cX = (int)(Width * MatrixCentX);
            int cY = (int)(Height * MatrixCentY);
            int w = (int)(Width * RatioHalfDetectionX);
            int h = (int)(Height * RatioHalfDetectionY);
            return new Rect(cX - w, cY - h, w * 2, h * 2);
        }
    }
    /// <summary>
    /// Renders a frame for display. Overlays go on a copy, so cached frames are left unchanged.
    /// </summary>
    private void ExchangeImg(Mat img)
    {
        using var imgCopy = new Mat();
        img.CopyTo(imgCopy);
        // 调整亮度与对比度
        var mean = img.Mean().ToDouble();
        // out = in × Contrast + (Bright − mean × Contrast) moves the mean to Bright. With mean
        // 100, Contrast 1.5 and Bright 128, pixel 100 becomes 128 and 120 becomes 158. Results are
        // saturated to the Mat's type and overwrite imgCopy.
        img.ConvertTo(imgCopy, img.Type(), Contrast, Bright - mean * Contrast);
        // 在图像中加入定位点与矩形框
        Cv2.Rectangle(imgCopy, DetectionAreaRect, Scalar.White, 1);
        TopAnchor.DrawAnchor(imgCopy);
        BotAnchor.DrawAnchor(imgCopy);

        
        // Single-channel frames show as gray and others as BGR. The Mat's row step is passed as
        // the stride, so row padding is honoured.
        var pxfmt = imgCopy.Channels() == 1 ? PixelFormats.Gray8 : PixelFormats.Bgr24;
        RefreshBitmapSource = BitmapSource.Create(imgCopy.Width, 
            imgCopy.Height,
            96,
            96,
            pxfmt,
            null,
            imgCopy.Data,
            (int)(imgCopy.Step() * imgCopy.Height),
            (int)imgCopy.Step());
    }
    private BitmapSource _RefreshBitmapSource;

    public BitmapSource RefreshBitmapSource
    {
        get => _RefreshBitmapSource;
        private set
        {
            if(value.Equals(_RefreshBitmapSource)) return;
            _RefreshBitmapSource = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefreshBitmapSource)));
        }    
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Holds only the first frame, read in the constructor for the immediate display.
    /// </summary>
    private Mat BufferImg { get; set; } = new ();

    public int NFrames { get; private set; }
    public int NFramesMinusOne { get; private set; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int NFrame { get; init; }

    /// <summary>
    /// Takes over the video: the background task rewinds it, decodes every frame and then disposes
    /// it, so the caller must not use vid afterwards.
    /// </summary>
    public ScanCalibratorModel(VideoCapture vid)
    {
        AnchorInit();
        Width = vid.FrameWidth;
        Height = vid.FrameHeight;
        StepsPerMM = vid.Fps;
        NFrame = vid.FrameCount;
        NFrames = vid.FrameCount;
        NFramesMinusOne = NFrames - 1;
        var imageSmall = new List<Mat>();
        ImageSmall = imageSmall;
        // Set through the field, so the setter's redraw and notifications don't run before the
        // first frame is shown.
        _CurrentFrameID = 0;
        vid.Read(BufferImg);
        ExchangeImg(BufferImg);
        // ImageSmall and imageSmall are the same list, so appended frames become visible to
        // RefreshImg as they arrive.
        Task.Run(() =>
        {
            try
            {
                vid.PosFrames = 0;
                var buf = new Mat();
                while (vid.Read(buf))
                {
                    var bufSmall = new Mat();
                    // A fresh Mat per frame, because buf is reused by the next Read.
                    buf.CopyTo(bufSmall);
                    lock (imageSmall)
                        imageSmall.Add(bufSmall);
                }
                
            }
            catch (Exception ex)
            {
                Application.Current?.Dispatcher.Invoke(() => MessageBox.Show(ex.Message));
            }
            finally
            {
                vid.Dispose();
            }
        });
    }

    /// <summary>
    /// One anchor: X and Y curves with coefficients (a, b, c), evaluated at frame p as a·p² + b·p +
    /// c, and the marked points per frame from which they are refitted.
    /// </summary>
    public class ScanCalibratorAnchorModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Positions are frame fractions scaled to the image. Crosshair arms run from 8·dx down to
        /// dx/2 from the marked point, leaving a gap at its centre; at width 640, dx is 10, so the
        /// arms span 80 to 5 pixels.
        /// </summary>
        public void DrawAnchor(Mat img)
        {
            int cX = (int)(img.Width * CurrentRatioXCent);
            int cY = (int)(img.Height * CurrentRatioYCent);
            int anch_cX = (int)(img.Width * CurrentAnchorRatioXCent);
            int anch_cY = (int)(img.Height * CurrentAnchorRatioYCent);
            int dx = img.Width / 64;
            int dy = img.Height / 64;
            Cv2.Line(img, anch_cX, anch_cY - 8 * dy, anch_cX, anch_cY - dy / 2, Scalar.Red);
            Cv2.Line(img, anch_cX, anch_cY + 8 * dy, anch_cX, anch_cY + dy / 2, Scalar.Red);
            Cv2.Line(img, anch_cX - 8 * dx, anch_cY, anch_cX - dx / 2, anch_cY, Scalar.Lime);
            Cv2.Line(img, anch_cX + 8 * dx, anch_cY, anch_cX + dx / 2, anch_cY, Scalar.Lime);


            // A blue X at the fitted curve position, so a marked point off the curve shows apart
            // from it.
            Cv2.Line(img, cX - dx, cY - dy, cX + dx, cY + dy, Scalar.Blue);
            Cv2.Line(img, cX - dx, cY + dy, cX + dx, cY - dy, Scalar.Blue);
        }

        /// <summary>
        /// True within 1/128 vertically and between 1/64 and 1/8 horizontally of the marked point,
        /// which is the region of the lime horizontal arms. Coordinates are frame fractions.
        /// </summary>
        public bool IsCloseY(Point2d refPt)
        {
            var dx = Math.Abs(refPt.X - CurrentAnchorRatioXCent);
            return Math.Abs(refPt.Y - CurrentAnchorRatioYCent) < 1d / 128 && dx < 1d / 8 && dx > 1d / 64;
        }

        /// <summary>
        /// True within 1/32 horizontally and between 1/64 and 1/8 vertically, which is the region
        /// of the red vertical arms.
        /// </summary>
        public bool IsCloseX(Point2d refPt)
        {
            var dx = Math.Abs(refPt.X - CurrentAnchorRatioXCent);
            return dx < 1d / 32 && Math.Abs(refPt.Y - CurrentAnchorRatioYCent) < 1d / 8 &&
                   Math.Abs(refPt.Y - CurrentAnchorRatioYCent) > 1d / 64;
        }


        /// <summary>
        /// Sets only the constant term, so the curve stays flat at this value until points are
        /// marked.
        /// </summary>
        public double InitX
        {
            init
            {
                EquationX = (0d, 0d, value);
            }
        }

        public double InitY
        {
            init
            {
                EquationY = (0d, 0d, value);
            }
        }

        private int _CurrentArmPosition;


        /// <summary>
        /// Frame index from the parent model. Every position getter reads it, so all four are
        /// notified.
        /// </summary>
        public int CurrentArmPosition
        {
            get => _CurrentArmPosition;
            set
            {
                _CurrentArmPosition = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentArmPosition)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentAnchorRatioYCent)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentRatioYCent)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentAnchorRatioXCent)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentRatioXCent)));
            }
        }
        public double CurrentRatioYCent
        {
            get => EquationY.Item1 * _CurrentArmPosition * _CurrentArmPosition +
                   EquationY.Item2 * _CurrentArmPosition + EquationY.Item3;
        }

        /// <summary>
        /// Returns the marked point for this frame if one exists, otherwise the curve value.
        /// </summary>
        public double CurrentAnchorRatioYCent
        {
            get
            {
                if (TrackPointsY.ContainsKey(_CurrentArmPosition)) return TrackPointsY[_CurrentArmPosition];
                return CurrentRatioYCent;
            }
            set
            {
                if (TrackPointsY.ContainsKey(_CurrentArmPosition))
                    TrackPointsY[_CurrentArmPosition] = value;
                else
                    TrackPointsY.Add(_CurrentArmPosition, value);
                // All points, converted to float, go to CVTools.二次最小二乘, whose three results
                // replace EquationY. The curve therefore changes at every frame, not just this
                // one.
                var tmp = new List<(float, float)>(TrackPointsY.Count);
                foreach (var k in TrackPointsY)
                {
                    tmp.Add((k.Key, (float)k.Value));
                }
                var res = CVTools.二次最小二乘(tmp);
                EquationY = (res.Item1,res.Item2, res.Item3);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentAnchorRatioYCent)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentRatioYCent)));
                YTrackersChanged?.Invoke();
            }
        }

        public double CurrentRatioXCent
        {
            get => EquationX.Item1 * _CurrentArmPosition * _CurrentArmPosition +
                   EquationX.Item2 * _CurrentArmPosition + EquationX.Item3;
        }

        public double CurrentAnchorRatioXCent
        {
            get
            {
                if (TrackPointsX.ContainsKey(_CurrentArmPosition)) return TrackPointsX[_CurrentArmPosition];
                return CurrentRatioXCent;
            }
            set
            {
                if (TrackPointsX.ContainsKey(_CurrentArmPosition))
                    TrackPointsX[_CurrentArmPosition] = value;
                else
                    TrackPointsX.Add(_CurrentArmPosition, value);

                var tmp = new List<(float, float)>(TrackPointsX.Count);
                foreach (var k in TrackPointsX)
                {
                    tmp.Add((k.Key, (float)k.Value));
                }
                var res = CVTools.二次最小二乘(tmp);
                EquationX = (res.Item1,res.Item2, res.Item3);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentAnchorRatioXCent)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentRatioXCent)));
                XTrackersChanged?.Invoke();
            }
        }


        public event Action XTrackersChanged;
        public event Action YTrackersChanged;


        /// <summary>
        /// Keeps the coefficients, so the curve stays where it was.
        /// </summary>
        public void ClearXTrackers()
        {
            TrackPointsX.Clear();
            XTrackersChanged?.Invoke();
        }

        public void ClearYTrackers()
        {
            TrackPointsY.Clear();
            YTrackersChanged?.Invoke();
        }

        /// <summary>
        /// Reads the last three space-separated tokens as a, b, c and ignores any extra leading
        /// tokens. Fewer than three tokens throw.
        /// </summary>
        private (double, double, double) PhraseEquation(string t)
        {
            var tmp = t.Split(' ');
            double c = double.Parse(tmp[^1]);
            double b = double.Parse(tmp[^2]);
            double a = double.Parse(tmp[^3]);
            return (a, b, c);
        }

        /// <summary>
        /// Replaces the coefficients without touching the points and without raising
        /// XTrackersChanged.
        /// </summary>
        public void LoadX(string xstring)
        {
            EquationX = PhraseEquation(xstring);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentAnchorRatioXCent)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentRatioXCent)));
        }

        public void LoadY(string ystring)
        {
            EquationY = PhraseEquation(ystring);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentAnchorRatioYCent)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentRatioYCent)));
        }
        

        public (double, double, double) EquationX { get; private set; } = (0, 0, 0);
        public (double, double, double) EquationY { get; private set; } = (0, 0, 0);
        /// <summary>
        /// Keyed by frame index. These are public fields that LoadTrackers fills directly, without
        /// a refit.
        /// </summary>
        public SortedList<int, double> TrackPointsY = new();
        public SortedList<int, double> TrackPointsX = new();


    }
}
