/*
 * Shows an array image in a WriteableBitmap and draws grid frames, spot circles, labels and a drag
 * rectangle over it, while commands edit and import the spot layout. The image pipeline has three
 * stages: resize the original to the bitmap size, apply contrast and brightness, then copy the
 * pixels into the back buffer and draw the overlays on that buffer with System.Drawing. Every
 * property change goes through MainObjectPropChanged into Render, whose switch on the property
 * name decides how many stages run again. Spots are held in a row/column array and in an
 * observable list. Spot positions and radii are ratios of the bitmap size, while grid corners use
 * a 2448-unit space. Commands import GAL, CSV, zip or spriarray layouts, create or split grids,
 * select spots with a drag rectangle, move, resize and rename spots, and save the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OpenCvSharp;
using System.Data;
using System.Windows;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using WeltaDor;
using WeltaDor.ImageProcessor;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls;
using System.Linq.Expressions;
using System.Drawing.Drawing2D;
using WelreDor.DockingManagerUserControls.ViewModels;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelreDor
{
    public partial class ArraySelectorDataModel : ObservableValidator
    {
        /// <summary>
        /// Multiplying by 1000 gives VisionWidthMicroMeter, and DefaultRatioRadius divides by it,
        /// so a change notifies both; the DefaultRatioRadius notification is what repaints and
        /// pushes the new default radius into every spot.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DefaultRatioRadius))]
        [NotifyPropertyChangedFor(nameof(VisionWidthMicroMeter))]
        double visionWidth = 14.2;
        /// <summary>
        /// Uses the same unit as VisionWidth * 1000. For example, 200 with VisionWidth 14.2 gives
        /// DefaultRatioRadius 200 / 1000 / 14.2 ≈ 0.01408, which is about 34 pixels of radius on a
        /// 2448-pixel-wide bitmap.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DefaultRatioRadius))]
        [Range(50, 2000)]
        double defaultSpotSize = 200;
        /// <summary>
        /// Sized max row + 1 by max column + 1 by the SampleSpotsEnumerable setter. Cells with no
        /// spot at that row and column stay null.
        /// </summary>
        [ObservableProperty]
        SampleSpotDisplayModel[,]? sampleSpots;
        /// <summary>
        /// Walks the array lazily in row-major order and skips null cells. It yields nothing when
        /// no array is set, so callers see an empty sequence rather than null.
        /// </summary>
        public IEnumerable<SampleSpotDisplayModel> SampleSpotsSelectedEnumerable
        {
            get
            {
                if (SampleSpots is SampleSpotDisplayModel[,] sp)
                {
                    foreach (var s in sp)
                    {
                        if (s != null && s.IsSelected)
                        {
                            yield return s;
                        }
                    }
                }
            }
        }
        [ObservableProperty]
        bool isBrightnessCorrectionEnabled = true;
        [ObservableProperty]
        bool isDrawNotationsEnabled = true;
        [ObservableProperty]
        bool isDrawSelectedSpotsEnabled = true;
        [ObservableProperty]
        bool isDrawSpotsEnabled = true;
        [ObservableProperty]
        bool isDrawSpotNameEnabled = true;
        [ObservableProperty]
        bool isDrawSpotSizeEnabled;
        [ObservableProperty]
        bool isDrawSpotValueEnable;
        /// <summary>
        /// Used as a target mean: MakeContrastMatBuffer multiplies it by 256, so 0.5 aims the image
        /// mean at 128.
        /// </summary>
        [ObservableProperty]
        [Range(0, 1)]
        double brightness = 1.0 / 2;
        /// <summary>
        /// Passed as the gain (alpha) to ConvertTo, so 1 leaves pixel spread unchanged.
        /// </summary>
        [ObservableProperty]
        [Range(1, 16)]
        double contrast = 1.0;
        /// <summary>
        /// A preview offset in ratio units. It shifts the drawing of selected spots and the
        /// operation grid frame, and ApplyMovingSpots later writes it into the real coordinates.
        /// </summary>
        [ObservableProperty]
        Point2d movingSpotsDelta = new Point2d(0, 0);
        /// <summary>
        /// Ratio coordinates, the same space as spot positions. A zero Width means no rectangle:
        /// nothing is drawn and ExcuteDraggingRect does nothing.
        /// </summary>
        [ObservableProperty]
        Rect2d draggingRect;
        public bool IsMovingSpots = true;
        /// <summary>
        /// Returns null when no array exists, and the setter is silently ignored in that case.
        /// Indices outside the array bounds throw IndexOutOfRangeException.
        /// </summary>
        public SampleSpotDisplayModel? this[int row, int col]
        {
            get
            {
                return SampleSpots?[row, col];
            }
            set
            {
                if (SampleSpots != null)
                {
                    SampleSpots[row, col] = value;
                }
            }
        }

        #region Rendering
        /// <summary>
        /// The final frame: its bytes are copied straight into the bitmap back buffer on every
        /// repaint.
        /// </summary>
        protected Mat contrastedImage = new Mat();
        protected Mat resizedImage = new Mat();
        /// <summary>
        /// Starts as a 200x200 black 3-channel image, so Render never finds it empty. OriginalImage
        /// writes into this same Mat instead of replacing it.
        /// </summary>
        protected Mat originalImage = new Mat(200,200, MatType.CV_8UC3, Scalar.Black);
        /// <summary>
        /// Holds the result of Mean() on the converted original. MakeContrastMatBuffer needs it to
        /// centre the brightness.
        /// </summary>
        double originalImageMean = double.NaN;
        /// <summary>
        /// Replaced by the RenderSize setter. Bgr24 matches the CV_8UC3 layout of contrastedImage,
        /// so the two can be copied byte for byte.
        /// </summary>
        System.Windows.Media.Imaging.WriteableBitmap imageSource = new System.Windows.Media.Imaging.WriteableBitmap(2448, 2448, 300, 300, ArraySelectorDataModel.imageSourceFormat, null);
        
        
        private double VisionWidthMicroMeter => VisionWidth * 1000;
        /// <summary>
        /// Spot radius as a fraction of the bitmap width. Example: 200 / 1000 / 14.2 ≈ 0.01408.
        /// </summary>
        private double DefaultRatioRadius => DefaultSpotSize / 1000 / VisionWidth;
        private System.Drawing.Pen PenDraggingRect { get; set; } = new System.Drawing.Pen(System.Drawing.Color.White);
        private System.Drawing.Pen PenGridFrame { get; set; } = new System.Drawing.Pen(System.Drawing.Color.AliceBlue);
        private System.Drawing.Pen PenSelectedGridFrame { get; set; } = new System.Drawing.Pen(System.Drawing.Color.Yellow, 2);
        private System.Drawing.Pen PenSpot { get; set; } = new System.Drawing.Pen( System.Drawing.Color.LightBlue);
        private System.Drawing.Pen PenSelectedSpot { get; set; } = new System.Drawing.Pen( System.Drawing.Color.LightBlue, 2 );
        /// <summary>
        /// Three bytes per pixel in B, G, R order. This matches both CV_8UC3 Mats and GDI+
        /// Format24bppRgb, so the raw copy and the Graphics wrapper share one layout.
        /// </summary>
        private static readonly System.Windows.Media.PixelFormat imageSourceFormat = System.Windows.Media.PixelFormats.Bgr24;

        ObservableCollection<PartialGrid> partialGrids;
        ObservableCollection<SampleSpotDisplayModel> sampleSpotsObservable = new ObservableCollection<SampleSpotDisplayModel>();
        ReadOnlyObservableCollection<SampleSpotDisplayModel>? _sampleSpotsObservable;


        /// <summary>
        /// The grid whose frame is drawn in yellow and shifted by MovingSpotsDelta, and whose
        /// corners ApplyMovingSpots moves.
        /// </summary>
        PartialGrid operationGrid;
        /// <summary>
        /// Returns true when every grid is hex, false when every grid is square, and null when
        /// there are no grids or they are mixed. The loop returns as soon as both kinds have been
        /// seen.
        /// </summary>
        public System.Nullable<bool> HexGridMode
        {
            get
            {
                if (!PartialGrids.Any())
                {
                    return null;
                }
                bool anyHex = false;
                bool anySquare = false;
                foreach (var g in PartialGrids)
                {
                    if (g.IsHex)
                    {
                        if (anySquare)
                        {
                            return null;
                        }
                        anyHex = true;
                    }
                    else
                    {
                        if (anyHex)
                        {
                            return null;
                        }
                        anySquare = true;
                    }
                }
                return anyHex;
            }
            // A null value leaves the grids unchanged. Otherwise every grid takes the same mode,
            // and the PropertyChanged that follows triggers a repaint through Render.
            set => SetProperty(HexGridMode, value, (v) =>
            {
                if (!v.HasValue)
                {
                    return;
                }
                foreach (var g in PartialGrids)
                {
                    g.IsHex = v.Value;
                }
            });
        }
        /// <summary>
        /// Created lazily through the setter instead of the field, so the collection-change handler
        /// is attached even to the default collection.
        /// </summary>
        public ObservableCollection<PartialGrid> PartialGrids
        {
            get
            {
                if (partialGrids == null)
                {
                    PartialGrids = new ObservableCollection<PartialGrid>();
                }
                return partialGrids;
            }
            // Moves the subscriptions from the old collection and its grids to the new ones, so
            // anchor edits on a grid that has been dropped no longer trigger repaints.
            set => SetProperty(partialGrids, value, (v) => 
            {
                if (partialGrids != null)
                {
                    partialGrids.CollectionChanged -= PartialGridsCollectionChangedEventHandler;
                    foreach (var p in partialGrids)
                    {
                        p.AnchorChangedEvent -= PartialGridAnchorChangedEventHandler;
                    }
                }
                foreach (var p in value)
                {
                    p.AnchorChangedEvent += PartialGridAnchorChangedEventHandler;
                }
                value.CollectionChanged += PartialGridsCollectionChangedEventHandler;
                partialGrids = value;
            });

        }

        /// <summary>
        /// Keeps AnchorChangedEvent subscriptions in step with additions and removals, so moving
        /// any grid's anchor repaints the overlays.
        /// </summary>
        private void PartialGridsCollectionChangedEventHandler(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var p in e.OldItems)
                {
                    (p as PartialGrid).AnchorChangedEvent -= PartialGridAnchorChangedEventHandler;
                }
            }
            if (e.NewItems != null)
            {
                foreach (var p in e.NewItems)
                {
                    (p as PartialGrid).AnchorChangedEvent += PartialGridAnchorChangedEventHandler;
                }
            }
        }

        void PartialGridAnchorChangedEventHandler(PartialGrid grid) => RepaintPartialGrids();

        /// <summary>
        /// The wrapper is built once over the private list, so later Clear and Add calls show
        /// through it without a new instance.
        /// </summary>
        public ReadOnlyObservableCollection<SampleSpotDisplayModel>? SampleSpotsObservable
        {
            get
            {
                if (_sampleSpotsObservable is null)
                {
                    _sampleSpotsObservable = new ReadOnlyObservableCollection<SampleSpotDisplayModel>(sampleSpotsObservable);
                }
                    return _sampleSpotsObservable;
            }
        }

        /// <summary>
        /// Rebuilds both the array and the list from the given spots. Example: spots at (0,0) and
        /// (2,3) give a 3x4 array with the other cells null. A duplicate row and column overwrites
        /// the earlier spot in the array, but both stay in the list. Each spot also receives the
        /// current default radius.
        /// </summary>
        public IEnumerable<SampleSpotDisplayModel>? SampleSpotsEnumerable
        {
            get => SampleSpotsObservable;
            set
            {
                if (value.Count() == 0)
                {
                    sampleSpotsObservable.Clear();
                    SampleSpots = new SampleSpotDisplayModel[0, 0];
                    return;
                }                
                int maxRow = value.Select(x => x.Row).Max() + 1;
                int maxCol = value.Select(x => x.Col).Max() + 1;
                SampleSpotDisplayModel[,] spots = new SampleSpotDisplayModel[maxRow,maxCol];
                sampleSpotsObservable.Clear();
                foreach (var s in value)
                {
                    s.RatioRadiusDefault = DefaultRatioRadius;
                    spots[s.Row, s.Col] = s;
                    sampleSpotsObservable.Add(s);
                }
                SampleSpots = spots;
            }
        }


        /// <summary>
        /// Changing the operation grid deselects every spot first, so a spot selection and a grid
        /// operation are not both active after a switch.
        /// </summary>
        public PartialGrid OperationGrid
        {
            get => operationGrid;
            set => SetProperty(OperationGrid, value, (v) =>
            {
                foreach (var sp in SampleSpotsEnumerable)
                {
                    sp.IsSelected = false;
                }
                operationGrid = value;

            });
        }

        #region Plot Related Methods         

        /// <summary>
        /// Raised after a rename that changes names, so a bound table can refresh.
        /// </summary>
        public System.EventHandler UpdateDataGrid { get; set; }


        /// <summary>
        /// Falls back to the bitmap's pixel size while nothing has been set.
        /// </summary>
        public System.Windows.Size RenderSize
        {
            get {
                if (renderSize.IsEmpty)
                {
                    renderSize = new System.Windows.Size(ImageSource.PixelWidth, ImageSource.PixelHeight);
                }
                return renderSize;
            }
            // A new size replaces the bitmap, and the ImageSource setter then runs the full
            // Render, which also resizes the Mat buffers to match.
            set => SetProperty(RenderSize, value, (v) => {
                                                               renderSize = v;
                                                               ImageSource = new System.Windows.Media.Imaging.WriteableBitmap((int)v.Width, (int)v.Height, 300, 300, ArraySelectorDataModel.imageSourceFormat, null);}
                                                               );
        }

        public WriteableBitmap ImageSource
        {
            get => imageSource;
            // Calls Render() directly. The PropertyChanged name that follows matches no case in
            // Render's switch, so the bitmap is not drawn twice.
            set => SetProperty(imageSource, value, (v) => { imageSource = v; Render();});
        }

        /// <summary>
        /// Copies into the existing originalImage instead of keeping the caller's Mat. Null or
        /// empty input leaves the previous image and its mean unchanged.
        /// </summary>
        public OpenCvSharp.Mat OriginalImage
        {
            get => originalImage;
            set
            {
                SetProperty(originalImage, value, (v) =>
                {
                    if (value is not null &&  !value.Empty())
                    {
                        if (value.Type() == MatType.CV_8UC3)
                        {
                            value.CopyTo(originalImage);
                        }
                        else
                        {
                            // Any type other than CV_8UC3 is reduced to its first channel, which
                            // is then replicated into B, G and R.
                            using (var m1 = value.ExtractChannel(0))
                            {
                                Cv2.Merge(new[] { m1, m1, m1 }, originalImage);
                            }
                        }
                        // Computed after conversion, so the brightness anchor always refers to the
                        // 3-channel image that is actually rendered.
                        originalImageMean = originalImage.Mean().ToDouble();
                    }
                }
                );
            }
        }

        /// <summary>
        /// Adds the preview offset and clamps each axis to [0, 1]. Example: (0.95, 0.5) + (0.1, 0)
        /// gives (1.0, 0.5).
        /// </summary>
        protected OpenCvSharp.Point2d ApplySpotMovingDelta(OpenCvSharp.Point2d original)
        {
            var ret =  original + MovingSpotsDelta;
            ret.X = Math.Min(ret.X, 1);
            ret.X = Math.Max(ret.X, 0);
            ret.Y = Math.Min(ret.Y, 1);
            ret.Y = Math.Max(ret.Y, 0);
            return ret;
        }
        /// <summary>
        /// Empty means that RenderSize falls back to the bitmap's size.
        /// </summary>
        public System.Windows.Size renderSize = System.Windows.Size.Empty;

        /// <summary>
        /// The name selects the stages to rerun. Resizing needs the contrast buffer rebuilt, and
        /// that in turn needs a repaint, so the cases cascade. Names not listed, such as
        /// IsBrightnessCorrectionEnabled, repaint nothing by themselves and take effect at the next
        /// contrast rebuild.
        /// </summary>
        protected void Render(string targetName="")
        {
            if (originalImage.Empty())
                return;

            switch (targetName)
            {
                case nameof(OriginalImage):
                case nameof(MakeResizedMatBuffer):
                case "":
                    MakeResizedMatBuffer();
                    MakeContrastMatBuffer();
                    RepaintPartialGrids();
                    break;
                case nameof(Brightness):
                case nameof(Contrast):
                case nameof(MakeContrastMatBuffer):
                    MakeContrastMatBuffer();
                    RepaintPartialGrids();
                    break;
                case nameof(OperationGrid):
                case nameof(IsDrawSpotNameEnabled):
                case nameof(IsDrawSpotSizeEnabled):
                case nameof(IsDrawNotationsEnabled):
                case nameof(IsDrawSpotsEnabled):
                case nameof(DefaultRatioRadius):
                case nameof(IsDrawSelectedSpotsEnabled):
                case nameof(PartialGrids):
                case nameof(DraggingRect):
                case nameof(RepaintPartialGrids):
                case nameof(MovingSpotsDelta):
                case nameof(HexGridMode):
                    RepaintPartialGrids();
                    break;

            }
        }

        /// <summary>
        /// With no arguments, every grid is repainted. The work runs synchronously on the bitmap's
        /// dispatcher, so a caller on another thread waits for it. Steps: lock the buffer, copy the
        /// contrasted image, draw grid overlays while recording the spots they painted, draw the
        /// remaining spots, draw the drag rectangle, then mark the whole bitmap dirty.
        /// </summary>
        protected void RepaintPartialGrids(params PartialGrid[] partialGrids)
        {
            if (partialGrids.Length == 0)
            {
                partialGrids = PartialGrids.ToArray();
            }
            ImageSource.Dispatcher.Invoke(() => {
                unsafe
                {
                    // Lock the bitmap memory for write access
                    ImageSource.Lock();
                    try
                    {
                        var RenderWidth = ImageSource.PixelWidth;
                        var RenderHeight = ImageSource.PixelHeight;
                        // A size mismatch, for example a new bitmap before the Mats are resized,
                        // skips the frame. The finally block still unlocks.
                        if (RenderWidth != contrastedImage.Width || RenderHeight != contrastedImage.Height)
                        {
                            return;
                        }

                        {
                            // One pixel row at a time, for example 2448 * 24 / 8 = 7,344 bytes,
                            // since back buffer rows may be padded to the stride.
                            long sourceBytes = (long)RenderWidth * imageSourceFormat.BitsPerPixel / 8;
                            for (int y = 0; y < RenderHeight; y++)
                            {
                                Buffer.MemoryCopy((void*)contrastedImage.Ptr(y), (byte*)ImageSource.BackBuffer + (long)y * ImageSource.BackBufferStride, sourceBytes, sourceBytes);
                            }
                        }

                        // Draws through a GDI+ bitmap that wraps the locked back buffer, so the
                        // overlays land directly on the image.
                        using var gBitmap = new System.Drawing.Bitmap(ImageSource.PixelWidth, ImageSource.PixelHeight, ImageSource.BackBufferStride,
                            System.Drawing.Imaging.PixelFormat.Format24bppRgb, ImageSource.BackBuffer);
                        using var g = System.Drawing.Graphics.FromImage(gBitmap);
                        HashSet<SampleSpot> painted = new HashSet<SampleSpot>();
                        if (IsDrawNotationsEnabled)
                        {
                            foreach (var p in partialGrids)
                            {
                                RepaintPartialGrid(g, p, painted);
                            }
                        }
                        
                        // Spots already drawn by an unlocked grid are skipped. Only selected spots
                        // get the MovingSpotsDelta preview here.
                        if (IsDrawSelectedSpotsEnabled)
                        {
                            foreach (var p in SampleSpotsEnumerable)
                            {
                                if (!painted.Contains(p))
                                {
                                    RepaintSpeficicSpot(g, p, p.IsSelected);
                                }
                            }
                        }
                        RepaintDraggingRect(g);
                        ImageSource.AddDirtyRect(new System.Windows.Int32Rect(0, 0, ImageSource.PixelWidth, ImageSource.PixelHeight));
                    }
                    finally
                    {
                        ImageSource.Unlock();
                    }
                }

            });
        }

        /// <summary>
        /// Converts the ratio rectangle to bitmap pixels, for example X 0.25 on a 2448-wide bitmap
        /// gives 612.
        /// </summary>
        protected void RepaintDraggingRect(System.Drawing.Graphics g)
        {
            int renderWidth = ImageSource.PixelWidth;
            int renderHeight = ImageSource.PixelHeight;
            if (DraggingRect.Width != 0)
            {
                g.DrawRectangle(System.Drawing.Pens.White, new System.Drawing.Rectangle((int)(DraggingRect.X * renderWidth), (int)(DraggingRect.Y * renderHeight), (int)(DraggingRect.Width * renderWidth), (int)(DraggingRect.Height * renderHeight)));
            }
        }

        /// <summary>
        /// Draws the quadrilateral through corners 0, 2, 1, 3 and back to 0. Points are scaled from
        /// 2448 units to bitmap pixels with integer division, so X 1224 on a 1000-wide bitmap gives
        /// 500.
        /// </summary>
        protected void RepaintGridFrame(System.Drawing.Graphics g, PartialGrid grid)
        {
            var renderWidth = ImageSource.PixelWidth;
            var renderHeight = ImageSource.PixelHeight;
            // Only the operation grid is shown shifted by the preview delta, converted from ratio
            // to the 2448-unit space.
            OpenCvSharp.Point offset = grid == OperationGrid ? new OpenCvSharp.Point(MovingSpotsDelta.X * 2448, MovingSpotsDelta.Y * 2448) : new OpenCvSharp.Point(0, 0);
            OpenCvSharp.Point[] p4 = { grid[0], grid[2], grid[1], grid[3], grid[0] };
            g.DrawLines(grid == OperationGrid ? PenSelectedGridFrame : PenGridFrame, p4.Select(s => s + offset).Select(s => new System.Drawing.Point(renderWidth * s.X / 2448, s.Y * renderHeight / 2448)).ToArray());
        }

        /// <summary>
        /// When spot drawing is off, only selected spots are drawn.
        /// </summary>
        protected void RepaintSpeficicSpot(System.Drawing.Graphics g, SampleSpotDisplayModel sp, bool previewMoving = false)
        {
            if (!IsDrawSpotsEnabled && !sp.IsSelected)
            {
                return;
            }
            var renderWidth = ImageSource.PixelWidth;
            var renderHeight = ImageSource.PixelHeight;
            OpenCvSharp.Point2d xy = new OpenCvSharp.Point2d(sp.RatioPositionX, sp.RatioPositionY);
            if (previewMoving)
            {
                xy = ApplySpotMovingDelta(xy);
            }
            int ix = (int)(xy.X * renderWidth);
            int iy = (int)(xy.Y * renderHeight);
            // A NaN radius means the spot has no size of its own and uses the default.
            double radiusOnScreen = double.IsNaN(sp.RatioRadius) ? DefaultRatioRadius : sp.RatioRadius;
            // Both the radius and the diameter are scaled by the width alone, so the ellipse stays
            // a circle even on a non-square bitmap.
            int dr = (int)(radiusOnScreen * renderWidth);
            int d = dr * 2;
            System.Drawing.Rectangle r = new System.Drawing.Rectangle(ix - dr, iy - dr, d, d);
            g.DrawEllipse(sp.IsSelected ? PenSelectedSpot : PenSpot, r);
            var sb = new System.Text.StringBuilder();
            if (IsDrawSpotNameEnabled)
            {
                sb.AppendLine(sp.Name);
            }
            if (IsDrawSpotSizeEnabled)
            {
                // Converts the ratio back to micrometres, for example 0.01408 * 14.2 * 1000 ≈
                // 200.0.
                sb.AppendLine($"r={(radiusOnScreen * VisionWidth * 1000):F1}μm");
            }
            g.DrawString(sb.ToString(), System.Drawing.SystemFonts.DefaultFont, PenSpot.Brush, ix, iy);
        }

        /// <summary>
        /// Locked grids are skipped entirely. For unlocked grids, painting also writes every
        /// covered spot's position from the grid geometry, which is how spots follow grid edits.
        /// </summary>
        protected void RepaintPartialGrid(System.Drawing.Graphics g, PartialGrid grid, ISet<SampleSpot>? spotPainTracer = null)
        {
            if (!grid.IsLocked)
            {
                RepaintGridFrame(g, grid);
                for (int i = 0; i < grid.NRow; i++)
                {
                    for (int j = 0; j < grid.NCol; j++)
                    {
                        // Grid-local indices are offset into the global spot array. A grid that
                        // reaches past the array's bounds throws here.
                        var sp = this[grid.StartingRow + i, grid.StartingCol + j];
                        if (sp != null)
                        {
                            if (spotPainTracer != null)
                            {
                                spotPainTracer.Add(sp);
                            }
                            var xy = grid[i, j];
                            // Dividing by 2448 turns grid units into ratios, so a later move of a
                            // spot in an unlocked grid is overwritten on the next repaint.
                            sp.RatioPositionX = xy.X / 2448.0;
                            sp.RatioPositionY = xy.Y / 2448.0;
                            if (IsDrawSelectedSpotsEnabled)
                            {
                                RepaintSpeficicSpot(g, sp);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Linear interpolation to the bitmap size, so contrastedImage ends up with exactly the
        /// dimensions the memory copy expects.
        /// </summary>
        void MakeResizedMatBuffer()
        {
            Cv2.Resize(originalImage, resizedImage, new OpenCvSharp.Size(RenderSize.Width, RenderSize.Height),0,0, InterpolationFlags.Linear);
        }

        /// <summary>
        /// Computes out = in * Contrast + beta, saturated to 0–255. With correction on, beta moves
        /// the mean to Brightness * 256. Example: mean 40, Contrast 2, Brightness 0.5 gives beta =
        /// 128 − 80 = 48, so 40 becomes 128 and 100 becomes 248.
        /// </summary>
        void MakeContrastMatBuffer()
	    {
            resizedImage.ConvertTo(contrastedImage, resizedImage.Type(), Contrast, IsBrightnessCorrectionEnabled? Brightness * 256 - originalImageMean * Contrast: 0);
        }

        /// <summary>
        /// The Bitmap shares the back buffer's memory and stride, so it is valid only while the
        /// WriteableBitmap is locked.
        /// </summary>
        System.Drawing.Graphics ImageBufferGetGraphics()
        {
            return System.Drawing.Graphics.FromImage(new System.Drawing.Bitmap(ImageSource.PixelWidth, ImageSource.PixelHeight, ImageSource.BackBufferStride,
                            System.Drawing.Imaging.PixelFormat.Format24bppRgb, ImageSource.BackBuffer));
        }
        #endregion
        #endregion

        #region Plot Related Commands

        /// <summary>
        /// Aligns the selected spots against the full-resolution original and reports how many
        /// changed.
        /// </summary>
        [RelayCommand]
        void AutoAlignSpots()
        {
            // Trigger an action to call for the alignment
            MessageBox.Show(SpotAligner.AlignSpots(originalImage, SampleSpotsSelectedEnumerable).ToString() + " spots modified");
            Render(nameof(RepaintPartialGrids));
        }

        /// <summary>
        /// Setting OperationGrid to null also clears the selection through its setter when a grid
        /// was set. The loop covers the case where none was set.
        /// </summary>
        [RelayCommand]
        void ClearSelection()
        {
            OperationGrid = null;
            foreach (var p in SampleSpotsEnumerable)
            {
                p.IsSelected = false;
            }
            Render(nameof(RepaintPartialGrids));
        }

        [RelayCommand]
        void RefreshImage()
        {
            Render();
        }

        /// <summary>
        /// The parameter is matched case-insensitively. Any value other than prefix or postfix
        /// replaces names, giving every selected spot the same text. A cancelled dialog returns
        /// null, so nothing changes, repaints or notifies.
        /// </summary>
        [RelayCommand]
        void RenameSpots(string renameType = "")
        {
            string? ret = null;
            switch ((renameType ?? "").ToLower())
            {
                case "prefix":
                    ret = TextDialog.Ask("Add Prefix To Selected Spot Names:");
                    if (ret != null)
                    {
                        foreach (var p in SampleSpotsSelectedEnumerable)
                        {
                            p.Name = ret + p.Name;
                        }
                    }
                    break;
                case "postfix":
                    ret = TextDialog.Ask("Add Postfix To Selected Spot Names:");
                    if (ret != null)
                    {
                        foreach (var p in SampleSpotsSelectedEnumerable)
                        {
                            p.Name = p.Name + ret;
                        }
                    }
                    break;
                default:
                    ret = TextDialog.Ask("Rename Spot Names:");
                    if (ret != null)
                    {
                        foreach (var p in SampleSpotsSelectedEnumerable)
                        {
                            p.Name = ret;
                        }
                    }
                    break;
            }
            if (ret != null)
            {
                Render(nameof(RepaintPartialGrids));
                if (UpdateDataGrid != null)
                {                    
                    UpdateDataGrid(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Rescales the stored spot size to the current vision width. Example: 14.2 * 1000 * 34 /
        /// 2448 ≈ 197.2. Grids and spots are replaced only when both are present.
        /// </summary>
        private void LoadArrayInfo(SpriArray arrayInfo)
        {
            DefaultSpotSize = VisionWidth * 1000 * arrayInfo.DefaultSpotSize / arrayInfo.RecordedImageWidth;
            if (arrayInfo.Grids != null && arrayInfo.Spots != null)
            {
                PartialGrids.Clear();
                foreach (var g in arrayInfo.Grids)
                {
                    PartialGrids.Add(g);
                }
                SampleSpotsEnumerable = arrayInfo.Spots;
            }
        }

        /// <summary>
        /// Saves the original image width beside the spots and grids.
        /// </summary>
        [RelayCommand]
        void SaveArray()
        {
            var sfd = new Microsoft.Win32.SaveFileDialog { Filter = "*.spriarray|*.spriarray" };
            if (sfd.ShowDialog() == true)
            {
                var arrayInfo = new SpriArray();
                arrayInfo.RecordedImageWidth = originalImage.Width;
                arrayInfo.RatioDefaultSpotSize = DefaultRatioRadius;
                arrayInfo.Spots = SampleSpotsEnumerable.ToList();
                arrayInfo.Grids = PartialGrids.ToList();
                arrayInfo.Save(sfd.FileName);
            }
        }

        /// <summary>
        /// Runs in fixed order: zip, spriarray, GAL, plates.csv names, then names.csv names. Each
        /// later phase can overwrite spots or names set by an earlier one. A final repaint shows
        /// the result.
        /// </summary>
        [RelayCommand]
        void ImportArray()
        {
            var ofd = new Microsoft.Win32.OpenFileDialog { Filter = "*.gal;*.plates.csv;*.names.csv;*.spriarray;*.zip|*.gal;*.plates.csv;*.names.csv;*.spriarray;*.zip", Multiselect = true, CheckFileExists = false };
            if (ofd.ShowDialog() != true)
            {
                return;
            }

            // With multiple selection, FileName is the first selected file, so zip and spriarray
            // imports only happen when that file comes first.
            if (ofd.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                var lst = SampleSpotDisplayModel.ExtractFromZip(ofd.FileName);
                if(lst is null)                
                {
                    return;                    
                }
                SampleSpotsEnumerable = lst;
                PartialGrids.Clear();
            }

            if (ofd.FileName.EndsWith(".spriarray", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    LoadArrayInfo(SpriArray.Load(ofd.FileName));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            var galFiles = new List<GalFileDiscription>();
            foreach (var file in ofd.FileNames)
            {
                if (file.EndsWith(".gal", StringComparison.OrdinalIgnoreCase))
                {
                    var galF = new GalFileDiscription(new StreamReader(file));
                    galFiles.Add(galF);
                }
            }
            if(galFiles.Count > 0)
            {
                // A single GAL file builds one spot per row and column, looks up each plate
                // position, and then builds one grid per GAL block. StartingRow is BlockRow *
                // RowsPerBlock, so block row 2 with 10 rows per block starts at spot row 20.
                if (galFiles.Count == 1)
                {
                    PartialGrids.Clear();
                    var gal = galFiles.First();
                    var spots = new List<SampleSpotDisplayModel>();
                    for (int row = 0; row < gal.NRowOverall; row++)
                    {
                        for (int col = 0; col < gal.NColOverall; col++)
                        {
                            spots.Add(new SampleSpotDisplayModel() { Row = row, Col = col, Name = "Undefined" });
                        }
                    }
                    foreach (var sp in spots)
                    {
                        sp.PlatePosition = gal.ArrayToPlatePosition[sp.Row, sp.Col];
                    }
                    this.SampleSpotsEnumerable = spots;

                    OpenCvSharp.Size picSize = originalImage.Size();
                    OpenCvSharp.Rect array2048Rect = new OpenCvSharp.Rect(5400, 20980, 14200, 14200);
                    var galBlocks = galFiles[0].GalBlocks;
                    // Upper bounds are inclusive, hence the <= loops, which also allow non-zero
                    // lower bounds.
                    var nr = galBlocks.GetUpperBound(0);
                    var nc = galBlocks.GetUpperBound(1);
                    for (int i = galBlocks.GetLowerBound(0); i <= nr; i++)
                    {
                        for (int j = galBlocks.GetLowerBound(1); j <= nc; j++)
                        {
                            var galBlock = galBlocks[i, j];                        
                            PartialGrid grid = new PartialGrid(galBlock.ToRectArea(picSize, array2048Rect, galFiles[0].RowsPerBlock, galFiles[0].ColsPerBlock), galFiles[0].RowsPerBlock, galFiles[0].ColsPerBlock, galFiles[0].IsGridHex);                        
                            grid.StartingRow = galBlock.BlockRow * galFiles[0].RowsPerBlock;
                            grid.StartingCol = galBlock.BlockCol * galFiles[0].ColsPerBlock;
                            
                            PartialGrids.Add(grid);
                        }
                    }
                }
                else if (galFiles.Count == 2)
                {
                    MessageBox.Show("Two Gal Files together is not supported yet");
                    if (galFiles[0].NRowOverall == galFiles[1].NRowOverall && galFiles[0].NColOverall == galFiles[1].NColOverall)
                    {
                        if ((galFiles[0].Left - galFiles[1].Left) * (galFiles[0].Top - galFiles[1].Top) != 0)
                        {
                        }
                    }
                    else
                    {
                        MessageBox.Show("Selected Two Gal Files are Not Identical Array");
                    }
                }
                else
                {
                    MessageBox.Show("Number Of GAL files selected is not supported");
                }
            }

            // Only the first .plates.csv file is read. Its keys are plate positions, matched
            // against the PlatePosition set from the GAL file.
            Dictionary<string, string> nameMap = null;
            foreach (var file in ofd.FileNames)
            {
                if (file.EndsWith(".plates.csv", StringComparison.OrdinalIgnoreCase))
                {
                    nameMap = ArrayMapper.ReadArrayCSV(new StreamReader(file, Encoding.UTF8));
                    break;
                }
            }
            if (nameMap != null)
            {
                if (nameMap.Count > 0)
                {
                    foreach (var sp in SampleSpotsEnumerable)
                    {
                        // Spots without a plate position, or whose position is not in the map,
                        // keep their current name.
                        if (sp.PlatePosition != null && nameMap.TryGetValue(sp.PlatePosition, out var name))
                        {
                            sp.Name = name;
                        }
                    }
                }
            }

            // Each .names.csv file in turn assigns names by row and column, so a later file
            // overwrites an earlier one.
            foreach (var file in ofd.FileNames)
            {
                if (file.EndsWith(".names.csv", StringComparison.OrdinalIgnoreCase))
                {
                    List<List<string>> nameThisRows = null;
                    List<List<string>> nameUpdatedFromCsv = ArrayMapper.ReadNameCSV(file);
                    if (nameThisRows == null)
                    {
                        nameThisRows = nameUpdatedFromCsv;
                    }
                    else
                    {
                        for (int i = 0; i < nameThisRows.Count; i++)
                        {
                            for (int j = 0; j < nameThisRows[i].Count; j++)
                            {
                                nameThisRows[i][j] += " " + nameUpdatedFromCsv[i][j];
                            }
                        }
                    }
                    
                    foreach (var sp in SampleSpotsEnumerable)
                    {
                        try
                        {
                            // Spots outside the CSV table throw out-of-range and keep their name.
                            sp.Name = nameThisRows[sp.Row][sp.Col];
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                        }
                    }
                    
                }
            }
            Render(nameof(RepaintPartialGrids));
        }
        /// <summary>
        /// Raised by ExcuteDraggingRect with the resulting selection, only when the rectangle
        /// contains at least one spot.
        /// </summary>
        public event System.EventHandler<RefreshPlotEventArgs>? SelectedChanged;
        /// <summary>
        /// Toggles the spots strictly inside the rectangle. If any of them is unselected, all
        /// become selected; if all are already selected, all are deselected. A rectangle with no
        /// spots clears every selection. Spots outside a non-empty rectangle keep their state.
        /// </summary>
        [RelayCommand]
        void ExcuteDraggingRect(object retainExisting = null)
        {
            bool changed = false;
            List<SampleSpotDisplayModel> sp = new List<SampleSpotDisplayModel>();
            if (DraggingRect.Width != 0)
            {
                foreach (var p in SampleSpotsEnumerable)
                {
                    // Strict comparisons, so a spot exactly on an edge is not inside.
                    if (p.RatioPositionX< DraggingRect.Right && p.RatioPositionX > DraggingRect.Left && p.RatioPositionY < DraggingRect.Bottom && p.RatioPositionY > DraggingRect.Top)
                    {
                        changed = true;
                        sp.Add(p);
                    }
                }
                bool selectedAny = false;
                foreach (var p in sp)
                {
                    if (selectedAny)
                    {
                        p.IsSelected = true;
                    }
                    else
                    {
                        if (!p.IsSelected)
                        {
                            selectedAny = true;
                            p.IsSelected = true;                            
                        }
                    }
                }
                // No unselected spot was found inside, so all of them were already selected and
                // this pass deselects them.
                if (!selectedAny)
                {
                    foreach (var p in sp)
                    {
                        p.IsSelected = false;
                    }
                }
                if (sp.Count == 0)
                {
                    foreach (var p in SampleSpotsEnumerable)
                    {
                        p.IsSelected = false;
                    }
                }
                if (SelectedChanged != null && changed)
                {
                    SelectedChanged(this, new RefreshPlotEventArgs(SampleSpotsSelectedEnumerable));
                }
            }
        }

        #region Hardcode Construct
        /// <summary>
        /// Unlike MovingSpotsDelta, this changes positions at once. Each axis is clamped to [0, 1],
        /// so 0.98 + 0.05 gives 1.0.
        /// </summary>
        [RelayCommand]
        void SelectedSpotsMoveDelta(OpenCvSharp.Point2d delta)
        {
            // A NaN delta is ignored as a whole and leaves positions unchanged.
            if (double.IsNaN(delta.X) || double.IsNaN(delta.Y)) return;
            foreach (var p in SampleSpotsSelectedEnumerable)
            {
                double newX = p.RatioPositionX + delta.X;
                double newY = p.RatioPositionY + delta.Y;
                newX = Math.Min(1, newX);
                newX = Math.Max(0, newX);
                newY = Math.Min(1, newY);
                newY = Math.Max(0, newY);
                p.RatioPositionX = newX;
                p.RatioPositionY = newY;
            }
            Render(nameof(RepaintPartialGrids));        
        }

        /// <summary>
        /// The delta is in ratio units. Radii are bounded by DefaultSpotSizeMin and
        /// DefaultSpotSizeMax converted to ratios; with VisionWidth 14.2 that is about 0.00352 to
        /// 0.1408.
        /// </summary>
        [RelayCommand]
        void SelectedSpotsChangeSize(double delta)
        {
            double min = DefaultSpotSizeMin / VisionWidthMicroMeter;
            double max = DefaultSpotSizeMax / VisionWidthMicroMeter;
            foreach (var sp in SampleSpotsSelectedEnumerable)
            {
                // An unset or non-positive radius starts from the default before the delta is
                // added.
                if (double.IsNaN(sp.RatioRadius) || sp.RatioRadius <= 0)
                {
                    sp.RatioRadius = DefaultRatioRadius;
                }
                sp.RatioRadius += delta;
                sp.RatioRadius = Math.Max(min, sp.RatioRadius);
                sp.RatioRadius = Math.Min(max, sp.RatioRadius);
            }
            Render(nameof(RepaintPartialGrids));
        }

        #endregion


        #region Array Operations
        /// <summary>
        /// Clears all grids after Yes and repaints in either case. Spots are kept.
        /// </summary>
        [RelayCommand]
        void ClearExistingGrids()
        {
            if (MessageBox.Show("Selected grids will be cleared.\nAction is irreversible, Continue?", "Clear Grids?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                PartialGrids.Clear();
            }
            Render(nameof(RepaintPartialGrids));
        }

        /// <summary>
        /// Item1 is the row count and Item2 the column count. Existing spots are replaced by a full
        /// grid of unnamed spots covered by one square grid.
        /// </summary>
        [RelayCommand]
        void CreateGrids()
        {
            if (PartialGrids.Count > 0)
            {
                if (MessageBox.Show("Creat new grids will clear existing grid.\nAction is irreversible, Continue?", "Clear Grids?", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }
            }
            var ret = RowColumnDialog.Ask();
            if (ret != null)
            {
                var spots = new List<SampleSpotDisplayModel>();
                for (int r = 0; r < ret.Value.Item1; r++)
                {
                    for (int c = 0; c < ret.Value.Item2; c++)
                    {
                        spots.Add(new SampleSpotDisplayModel(r,c) { Name = "Undefined" , RatioRadiusDefault = DefaultRatioRadius});
                    }
                }
                SampleSpotsEnumerable = spots;
                PartialGrid g = new PartialGrid(400, 2048, 400, 2048, ret.Value.Item1, ret.Value.Item2, false);
                PartialGrids.Clear();
                PartialGrids.Add(g);
                // Repaints only the new grid, which also places every spot at its grid position.
                RepaintPartialGrids(PartialGrids.First());
            }

        }

        /// <summary>
        /// With an operation grid, its four corners move by the delta in 2448 units, for example
        /// 0.01 gives 24.48, stored as an integer point. Otherwise the clamped preview is written
        /// into the selected spots.
        /// </summary>
        [RelayCommand]
        void ApplyMovingSpots()
        {
            if (OperationGrid != null)
            {
                var mx = MovingSpotsDelta.X * 2448; var my = MovingSpotsDelta.Y * 2448;
                for (int i = 0; i < 4; i++)
                {
                    var t = OperationGrid[i];
                    OperationGrid[i] = new OpenCvSharp.Point(t.X + mx, t.Y + my);
                }
                MovingSpotsDelta = new Point2d(0, 0);
            }
            else
            {
                foreach (var p in this.SampleSpotsSelectedEnumerable)
                {
                    var applied = ApplySpotMovingDelta(new OpenCvSharp.Point2d(p.RatioPositionX, p.RatioPositionY));
                    p.RatioPositionX = applied.X;
                    p.RatioPositionY = applied.Y;
                }
                // Reset so the preview offset is not applied again on top of the new positions.
                MovingSpotsDelta = new Point2d(0, 0);                               
            }
        }

        /// <summary>
        /// Locking makes RepaintPartialGrid skip every grid, so spots keep their last positions and
        /// are drawn only by the spot pass. Missing radii get the default so every spot has an
        /// explicit size.
        /// </summary>
        [RelayCommand]
        void FinishEditing()
        {
            foreach (var g in PartialGrids)
            {
                g.IsLocked = true;
            }
            foreach (var p in SampleSpotsEnumerable)
            {
                if (double.IsNaN(p.RatioRadius) || p.RatioRadius <= 0)
                {
                    p.RatioRadius = DefaultRatioRadius;
                }
            }
            Render(nameof(RepaintPartialGrids));
        }
        /// <summary>
        /// Ratio coordinates. An X of 0 means no point is set and splitting does nothing.
        /// </summary>
        [ObservableProperty]
        Point2d operationPoint = new Point2d(0, 0);

        [RelayCommand]
        void SplitGridOnOperationOpint()
        {
            if (OperationPoint.X == 0) return;
            // Converts the ratio point to the 2448-unit grid space, truncated to integers.
            var vectorOperation = new OpenCvSharp.Point((int)(OperationPoint.X * 2448), (int)(OperationPoint.Y * 2448));
            PartialGrid gridOperating = null;
            
            foreach (var grid in PartialGrids)
            {
                // Uses PartialGrid's > operator against the point and takes the first grid for
                // which it holds.
                if (grid > vectorOperation)
                {
                    gridOperating = grid;
                    break;
                }
            }

            if (gridOperating != null)
            {
                try
                {
                    PartialGrid[] splited = gridOperating.GridSplit(vectorOperation).ToArray();
                    // Removal and the additions below update the anchor subscriptions through
                    // CollectionChanged. This method requests no repaint.
                    PartialGrids.Remove(gridOperating);
                    foreach (var p in splited)
                    {
                        if (p != null)
                        {
                            PartialGrids.Add(p);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!PartialGrids.Contains(gridOperating))
                    {
                        PartialGrids.Add(gridOperating);
                    }
                    MessageBox.Show(ex.Message);
                }
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// Match the Range attributes. The spot size bounds also limit radii in
        /// SelectedSpotsChangeSize.
        /// </summary>
        public int DefaultSpotSizeMin => 50;
        public int DefaultSpotSizeMax => 2000;
        public int BrightnessMin => 0;
        public int BrightnessMax => 1;
        public int ContrastMin => 1;
        public int ContrastMax => 16;
        /// <summary>
        /// Before forwarding the property name to Render, pushes the new default radius into every
        /// spot, so spots without their own radius redraw at the new size.
        /// </summary>
        private static void MainObjectPropChanged(object? sender, PropertyChangedEventArgs e)
        {
            ArraySelectorDataModel? r = sender as ArraySelectorDataModel;
            if (e.PropertyName == nameof(DefaultRatioRadius))
            {
                foreach (var p in r.SampleSpotsEnumerable)
                {
                    p.RatioRadiusDefault = r.DefaultRatioRadius;
                }
            }
            if (r != null && e.PropertyName != null)
            {
                r.Render(e.PropertyName);
            }
        }

        /// <summary>
        /// Routes every generated property setter into MainObjectPropChanged, which makes Render's
        /// switch the single path from a property change to a repaint.
        /// </summary>
        public ArraySelectorDataModel()
        {
            this.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(MainObjectPropChanged);
        }
    }
}
