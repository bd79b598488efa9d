/*
 * Drives the microarray review screen. A loaded camera image has its background flattened for
 * display, and bright round spots are detected in it. The spots are grouped into row and column
 * lines; when a .gal layout is loaded, the layout's lines are converted to pixels through the
 * calibration anchor and slid to fit the detected lines. The lines in RCs and the circles in Spots
 * are the shared state that every command edits, and each edit goes through ActionUndoable so it
 * lands on the undo list. Dragging takes three steps: a Begin call snapshots positions, MousePos
 * updates shift items, and a Complete call records one undo entry. MapSpotsRC ties spots to line
 * intersections, and both GenerateSpots and SampleSpotsEnumerable build on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WeltaDor;
using System.Collections.ObjectModel;
using System.Windows;
using System.Runtime.CompilerServices;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace WelreDor.ArraySelection
{
    /// <summary>
    /// Auto array select.
    /// </summary>
    public partial class ArraySelectorAutoDataModel : ObservableValidator
    {
        /// <summary>
        /// Holds the single-channel camera image. It is replaced through OriginalMonoMat, which
        /// also rebuilds contrastCorrectedMat from it, and its raw values are read by MouseVal and
        /// AutoMoveSpotsOperation.
        /// </summary>
        private Mat originalMonoMat = new(rows: 2448, cols: 2448, type: MatType.CV_8UC1);
        /// <summary>
        /// Float copy of the image with the local background subtracted, so values sit around zero;
        /// RefreshImage scales and offsets it for display.
        /// </summary>
        private Mat contrastCorrectedMat = new(rows: 2448, cols: 2448, type: MatType.CV_32FC1);
        /// <summary>
        /// Display gain applied in RefreshImage; LogContrast exposes it on a log10 scale.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LogContrast))]
        public double contrast = 10;
        /// <summary>
        /// Pixel positions are divided by these fixed sizes to give the ratios in
        /// SampleSpotsEnumerable; they are not updated from the loaded image.
        /// </summary>
        private double ImgWidth = 2448;
        private double ImgHeight = 2448;
        /// <summary>
        /// Blank 100 by 100 colour bitmap until RefreshImage replaces it with the grey display
        /// image.
        /// </summary>
        [ObservableProperty]
        BitmapSource displayImage = BitmapSource.Create(100, 100, 96, 96, PixelFormats.Bgr24, BitmapPalettes.WebPaletteTransparent, new byte[100 * 100 * 3], 100 * 3);
        /// <summary>
        /// Currently loaded layout; null until a .gal file is parsed, and several commands do
        /// nothing or fall back to detected data while it is null.
        /// </summary>
        [ObservableProperty]
         private GalFileDiscription? galDiscription;
        private Point mousePos = new Point(0,0);
        /// <summary>
        /// Plate position to sample name lookup filled from a .plates.csv file; a plate position
        /// with no entry leaves the spot's Name unset.
        /// </summary>
        [ObservableProperty]
        Dictionary<string, string> plateToNameMapping = new();
        /// <summary>
        /// Spot diameter in micrometres; SpotPixRadius converts it to pixels with the column
        /// resolution.
        /// </summary>
        private double spotDiameterMicron = 200;

        /// <summary>
        /// Spot circles in image pixels; its CollectionChanged handler refreshes NSpots.
        /// </summary>
        public ObservableCollection<Circle> Spots { get; private init; } = new();
        /// <summary>
        /// Row and column lines: a row line's Value is a y pixel coordinate, a column line's Value
        /// an x pixel coordinate.
        /// </summary>
        public ObservableCollection<LineRC> RCs { get; private init; } = new();
        /// <summary>
        /// Selection rectangle in pixels; the delete, add-spots, auto-move and begin-moving
        /// commands act only on items inside it.
        /// </summary>
        [ObservableProperty]
        private Rect operationRect;
        /// <summary>
        /// Point at which AddRowCol and AddSpot place new items.
        /// </summary>
        [ObservableProperty]
        private Point operatingPoint;
        /// <summary>
        /// Used as a stack with the newest entry at Last; each entry pairs an action with the
        /// action that reverses it.
        /// </summary>
        LinkedList<(Action action, Action undoAction)> UndoQueue { get; init; } = new();
        /// <summary>
        /// Filled by Undo and emptied whenever a new action is recorded, so redo only follows an
        /// unbroken chain of undos.
        /// </summary>
        LinkedList<(Action action, Action undoAction)> RedoQueue { get; init; } = new();
        /// <summary>
        /// Number of evenly spaced lines AddRowsCols creates across the selection; accepted range
        /// is 2 to 256.
        /// </summary>
        [ObservableProperty]
        int toAddNRow = 12;
        [ObservableProperty]
        int toAddNCol = 12;
        /// <summary>
        /// Set by ImportPlatesCSV once its dialog step finishes without an exception.
        /// </summary>
        public bool ImportCsvFlag = false;

        /// <summary>
        /// NRow, NCol and NSpots are computed on read, so these handlers raise change notifications
        /// for them whenever lines or spots are added or removed; moving a line changes no count
        /// and raises nothing here.
        /// </summary>
        public ArraySelectorAutoDataModel()
        {
            RCs.CollectionChanged += (s, e) => {
                OnPropertyChanged(nameof(NRow));
                OnPropertyChanged(nameof(NCol));
            };
            Spots.CollectionChanged += (s, e) => OnPropertyChanged(nameof(NSpots));
        }

        /// <summary>
        /// Yields one record per row/column intersection in row-major order, rebuilt lazily from
        /// MapSpotsRC on each enumeration. A cell with an assigned spot reports that spot's centre
        /// and radius. An empty cell reports the intersection of its sorted lines with the default
        /// SpotPixRadius. Positions are divided by the fixed 2448 size, so a centre at x = 1224
        /// gives 0.5.
        /// </summary>
        public IEnumerable<SampleSpotDisplayModel> SampleSpotsEnumerable
        {
            get
            {
                var aligned = MapSpotsRC(out var rows, out var cols);
                if (aligned == null)
                {
                    yield break;
                }
                for (int i = 0; i < aligned.GetLength(0); i++)
                {
                    for (int j = 0; j < aligned.GetLength(1); j++)
                    {
                        SampleSpotDisplayModel s = new SampleSpotDisplayModel
                        {
                            Row = i,
                            Col = j
                        };
                        if (aligned[i, j] is Circle c)
                        {
                            s.RatioRadius = c.Radius / ImgWidth;
                            s.RatioPositionX = c.Center.X / ImgWidth;
                            s.RatioPositionY = c.Center.Y / ImgHeight;
                        }
                        else
                        {
                            s.RatioRadius = SpotPixRadius / ImgWidth;
                            s.RatioPositionX = cols[j] / ImgWidth;
                            s.RatioPositionY = rows[i] /ImgHeight;
                        }
                        // Plate position is looked up with the same row and column index, so the
                        // layout's position grid must be at least as large as the line grid on
                        // screen.
                        if (GalDiscription != null)
                        {
                            s.PlatePosition = GalDiscription!.ArrayToPlatePosition[i, j];
                            if (PlateToNameMapping.TryGetValue(s.PlatePosition,out var name))
                            {
                                s.Name = name;
                            }
                        }
                        yield return s;
                    }
                }
            }
        }

        /// <summary>
        /// Setting the image also recomputes the contrast-corrected copy. A box blur about one
        /// eighth of the image size estimates the background, which is then subtracted from the
        /// float image. For a 2448 pixel side the kernel is 2448 / 16 * 2 + 1 = 307 pixels, which
        /// is always odd.
        /// </summary>
        private Mat OriginalMonoMat { get => originalMonoMat;
            set
            {
                originalMonoMat = value;
                using var norContrast = new Mat();
                originalMonoMat.ConvertTo(contrastCorrectedMat, MatType.CV_32FC1,1,0);
                // The unblurred float copy is needed because the blur below overwrites
                // contrastCorrectedMat in place.
                originalMonoMat.ConvertTo(norContrast, MatType.CV_32FC1,1,0);
                int backBlock = contrastCorrectedMat.Width / 16 * 2 + 1;
                int backBlockH = contrastCorrectedMat.Height / 16 * 2 + 1;
                // Reflect mirrors the image at its edges, so the background estimate near the
                // border is built from image pixels.
                Cv2.Blur(contrastCorrectedMat, contrastCorrectedMat, new OpenCvSharp.Size(backBlock, backBlockH),borderType: BorderTypes.Reflect);
                Cv2.Subtract(norContrast, contrastCorrectedMat, contrastCorrectedMat);
            }
        }

        private Mat ContrastCorrectedMat => contrastCorrectedMat;

        /// <summary>
        /// Log10 view of Contrast; setting 1.5 gives a gain of about 31.6. Only this setter redraws
        /// the image, and assigning Contrast directly does not call RefreshImage.
        /// </summary>
        public double LogContrast { get => Math.Log10(Contrast); set { Contrast = Math.Pow(10, value); RefreshImage(); } }

        /// <summary>
        /// Maps the background-free float image to 8-bit as value * Contrast + 128 with saturation.
        /// With the default gain of 10, a value of -5 becomes 78 and a value of 13 clips to 255.
        /// The Mat is single-channel 8-bit, so the stride is the width and the buffer size is width
        /// times height.
        /// </summary>
        private void RefreshImage()
        {
            using var buffer = new Mat();
            ContrastCorrectedMat.ConvertTo(buffer, MatType.CV_8UC1, Contrast, 128);
            DisplayImage = BitmapSource.Create(buffer.Width, buffer.Height, 96, 96, PixelFormats.Gray8, BitmapPalettes.Gray256, buffer.Data, buffer.Width * buffer.Height, buffer.Width);
        }

        /// <summary>
        /// Entry point for a new frame. It stores channel 0 as the mono image, shows it, and asks
        /// for a .gal file when calibration exists, then detects spots and builds lines. Lines and
        /// spots are appended to the existing collections outside the undo list; only the final
        /// GenerateSpots call is recorded. Any exception is shown in a message box and ends the
        /// remaining steps.
        /// </summary>
        public void LoadImage(Mat img)
        {
            try
            {
                if (OriginalMonoMat != null)
                {
                    OriginalMonoMat.Dispose();
                }
                // Only the first channel is kept.
                var bgr = img.ExtractChannel(0);
                var mono = bgr;

                OriginalMonoMat = mono;
                RefreshImage();

                // The .gal prompt is tied to calibration because layout coordinates reach pixels
                // only through VisionAnchor.
                if(CalibrationAvaliable)
                {
                    ShowAskGalDialogue();
                }
                else
                {
                    MessageBox.Show("Array Position Has Not Been Calibrated.\n Please Calibrate in Advanced Mode.");
                }
                List<(float x, float y, float r, float lab,float avg)> spots;
                // With a layout, the largest accepted spot diameter is the first block's row
                // spacing divided by the column resolution and by 1.5; otherwise DetectCircles
                // uses its default of 200 pixels.
                if (GalDiscription != null)
                {
                    spots = DetectCircles(mono, GalDiscription.GalBlocks[0,0].RowSpacing / (VisionAnchor.Item3 * 1.5));
                }
                else
                {
                    spots = DetectCircles(mono);
                }
                double lab = double.NaN;
                // The statistics come from the central region, from a quarter to three quarters of
                // each axis, which leaves the border out. Mean plus two standard deviations
                // becomes the brightness level FindRowCols uses to keep sparse lines and stray
                // spots.
                Cv2.MeanStdDev(mono[mono.Rows / 4, mono.Rows * 3 / 4, mono.Cols / 4, mono.Cols * 3 / 4],out var avgi,out var sdi);
                lab = avgi.ToDouble() + 2 * sdi.ToDouble();
                if (spots.Any())
                {
                    // A spot belongs to a clustered line when its gap to the line is within its
                    // radius plus 10 pixels.
                    var (xPositions, yPositions, matches) = FindRowCols(spots, lab, 10, 2448, 2448);

                    
                    if (GalDiscription != null)
                    {
                        // These fixed values place the image window in layout coordinates; the
                        // layout's line positions are then divided by the resolutions to get
                        // pixels.
                        var visTop = 28400 - VisionAnchor.Item4 * 1224;
                        var visLeft = 12500 - VisionAnchor.Item3 * 1224;

                        var rows = GalDiscription.Rows.Select(s => (s - visTop) / VisionAnchor.Item4).ToList();
                        var cols = GalDiscription.Cols.Select(s => (s - visLeft) / VisionAnchor.Item3).ToList();

                        // Searches whole-pixel shifts that keep the shifted layout columns between
                        // pixel 1 and 2448, and returns the shift that best aligns them with the
                        // detected columns, counting gaps up to 20 pixels. cols[0] and cols[^1]
                        // are read before FindOffset sorts cols in place, so they are the first
                        // and last in layout order.
                        var stepsX = FindOffset(xPositions, cols, 1 - (int)cols[0], 2448 - (int)cols[^1], out _, out _, 1, 20);

                        foreach (var x in cols)
                        {
                            RCs.Add(new LineRC(false) { Value = x + stepsX });
                        }

                        // Rows use the same search with 2447 as the upper bound.
                        var stepsY = FindOffset(yPositions, rows, 1 - (int)rows[0], 2447 - (int)rows[^1], out _, out _, 1, 20);

                        foreach (var y in rows)
                        {
                            RCs.Add(new LineRC(true) { Value = y + stepsY });
                        }

                        // Detected spots that survived FindRowCols keep their centres but get the
                        // layout-based radius. GenerateSpots(true) then fills empty intersections
                        // and drops spots assigned to none.
                        foreach (var m in matches)
                        {
                            Spots.Add(new Circle { Center=new Point(m.x,m.y),Radius=SpotPixRadius});
                        }
                        GenerateSpots(true);
                    }
                    else
                    {
                        // Without a layout, the detected line positions and spot radii are used as
                        // they are.
                        foreach (var x in xPositions)
                        {
                            RCs.Add(new LineRC(false) { Value = x });
                        }
                        foreach (var y in yPositions)
                        {
                            RCs.Add(new LineRC(true) { Value = y });
                        }
                        foreach (var m in matches)
                        {
                            Spots.Add(new Circle { Center = new Point(m.x, m.y), Radius = m.r});
                        }
                    }
                }
                else
                {
                    // Presumed normal Array, apply Gal directly.
                    ImportGal(false);
                    // ImportGal(false) above reuses the layout chosen earlier without a prompt. It
                    // returns early when none is loaded or calibration is missing, and spots are
                    // then generated on whatever lines exist.
                    GenerateSpots(true);
                }
            }
            catch (Exception ep)
            {
                MessageBox.Show(ep.Message);
            }
        }

        /// <summary>
        /// Records an action with its inverse, then runs it. A new action empties the redo list.
        /// The undo list is trimmed from its oldest end once it holds more than 100 entries, so it
        /// never exceeds 101. The entry is stored before the action runs, so an exception inside
        /// the action leaves the entry in place.
        /// </summary>
        void ActionUndoable(Action act,  Action undoAct)
        {
            RedoQueue.Clear();
            if (UndoQueue.Count > 100)
            {
                UndoQueue.RemoveFirst();
            }
            UndoQueue.AddLast((act, undoAct));
            act();
        }

        /// <summary>
        /// Pushes one entry standing for the n entries below it: undoing it calls Undo n times, and
        /// redoing it calls Redo n times. Nothing runs when the entry is added.
        /// </summary>
        private void MergeAction(int n)
        {
            Action redoAll = () =>
            {
                for (int i = 0; i < n; i++)
                {
                    Redo();
                }
            };
            Action undoAll = () =>
            {
                for (int i = 0; i < n; i++)
                {
                    Undo();
                }
            };
            UndoQueue.AddLast((redoAll, undoAll));
        }

        public double MouseX => MousePos.X;

        public double MouseY => MousePos.Y;

        /// <summary>
        /// Raw 8-bit original value under the pointer, read at the row-major offset x + width * y;
        /// any exception during the read returns NaN.
        /// </summary>
        public unsafe double MouseVal
        {
            get
            {
                try
                {
                    if (MousePos.X < 0 || MousePos.Y < 0 || MousePos.X >= OriginalMonoMat.Width || MousePos.Y >= OriginalMonoMat.Height) return double.NaN;
                    return OriginalMonoMat.DataPointer[(int)MousePos.X + OriginalMonoMat.Width * (int)MousePos.Y];
                }
                catch
                {
                    return double.NaN;
                }
            }
        }

        /// <summary>
        /// Rect.Contains includes the rectangle's edges, while the delete commands use strict
        /// comparisons instead.
        /// </summary>
        public IEnumerable<Circle> SpotsInOperationRect => Spots.Where(c => OperationRect.Contains(c.Center));

        public int NRow => RCs.Where(s => s.IsRow).Count();
        public int NCol => RCs.Where(s => !s.IsRow).Count();
        public int NSpots => Spots.Count;

        /// <summary>
        /// Besides storing the pointer position, this drives both drag modes. While a spot or line
        /// move is active, each change shifts the moved items by the difference from the previous
        /// reference point and makes the new position the reference. SetProperty returns false for
        /// an unchanged value, so a repeated identical position moves nothing.
        /// </summary>
        public Point MousePos
        {
            get { return mousePos; }
            set
            {
                if (SetProperty(ref mousePos, value))
                {
                    if (IsMovingSpots)
                    {
                        var movingVec = value - MovingSpotsCt;
                        MovingSpotsCt = value;
                        foreach (var i in MovingSpots)
                        {
                            i.Center += movingVec;
                        }
                    }
                    if (IsMovingRC)
                    {
                        var movingVec = value - MovingRCCt;
                        MovingRCCt = value;
                        // In a line drag every line moves: rows follow the vertical part of the
                        // motion and columns the horizontal part, so the whole grid translates
                        // together.
                        foreach (var i in RCs)
                        {
                            i.Value += i.IsRow ? movingVec.Y : movingVec.X;
                        }
                    }

                    OnPropertyChanged(nameof(MouseX));
                    OnPropertyChanged(nameof(MouseY));
                    OnPropertyChanged(nameof(MouseVal));
                }
            }
        }

        /// <summary>
        /// Radius in pixels from the micrometre diameter, using the column resolution for both
        /// axes; with the defaults, 200 / (2 * 5.4837) is about 18.2 pixels.
        /// </summary>
        public double SpotPixRadius => SpotDiameterMicron / (2 * VisionAnchor.ColResolution);
        public double SpotDiameterMicron
        {
            get
            {
                return spotDiameterMicron;
            }
            // Resizes every existing spot at once before storing the value, and raises
            // notifications for the log view as well.
            set
            {
                var target = value / (2 * VisionAnchor.ColResolution);
                foreach (var i in Spots)
                {
                    i.Radius = target;
                }
                OnPropertyChanging(nameof(Log10SpotDiameterMicron));
                SetProperty(ref spotDiameterMicron, value);
                OnPropertyChanged(nameof(Log10SpotDiameterMicron));
            }
        }

        /// <summary>
        /// Log scale of the spot diameter; setting 2.3 gives about 199.5 micrometres.
        /// </summary>
        public double Log10SpotDiameterMicron
        {
            get
            {
                return Math.Log10(SpotDiameterMicron);
            }
            set
            {
                SpotDiameterMicron = Math.Pow(10, value);
            }
        }

        /// <summary>
        /// Static calibration shared by all instances: on each axis, a layout coordinate equals
        /// Start + pixel * Resolution. Setting it marks calibration as available and writes the
        /// four values tab-separated to VisionAnchors.txt under the application data folder. Write
        /// failures are ignored, leaving the value in memory only.
        /// </summary>
        private static (double ColStart, double RowStart, double ColResolution, double RowResolution) VisionAnchor { get => visionAnchor;
            set
            {
                visionAnchor = value;
                CalibrationAvaliable = true;
                try
                {
                    File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\PlexArrayHT\VisionAnchors.txt", $"{visionAnchor.ColStart}\t{visionAnchor.RowStart}\t{visionAnchor.ColResolution}\t{visionAnchor.RowResolution}", Encoding.UTF8);
                }
                catch { }
            }
        }
        /// <summary>
        /// Default anchor used until a saved calibration is read; CalibrationAvaliable stays false
        /// while only these values are in place.
        /// </summary>
        static private (double ColStart, double RowStart, double ColResolution, double RowResolution) visionAnchor = (5658.5, 20951.9, 5.4837, 6.0857);
        /// <summary>
        /// Loads the saved calibration in the same tab-separated order it is written. Static
        /// initialisers run before this body, so setting CalibrationAvaliable here is not
        /// overwritten. A missing file or a parse failure leaves the default anchor and no
        /// calibration, because the tuple is assigned only after all four values parse.
        /// </summary>
        static ArraySelectorAutoDataModel()
        {
            try
            {
                var text = File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\PlexArrayHT\VisionAnchors.txt").Split('\t');
                visionAnchor = (double.Parse(text[0]), double.Parse(text[1]), double.Parse(text[2]), double.Parse(text[3]));
               CalibrationAvaliable = true;
            }
            catch { }
        }

        /// <summary>
        /// Gates the .gal prompt in LoadImage and all of ImportGal; it becomes true once a
        /// calibration is loaded or set.
        /// </summary>
        private static bool CalibrationAvaliable { get; set; } = false;

        /// <summary>
        /// Pops the newest entry, runs its inverse and moves the entry to the redo list; does
        /// nothing when the list is empty.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void Undo()
        {
            var last = UndoQueue.Last?.Value;
            if (last.HasValue)
            {
                UndoQueue.RemoveLast();
                last.Value.undoAction();
                RedoQueue.AddLast(last.Value);
            }
        }


        /// <summary>
        /// Pops the newest redo entry, runs its forward action and returns it to the undo list;
        /// unlike ActionUndoable it leaves the rest of the redo list intact.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void Redo()
        {
            var last = RedoQueue.Last?.Value;
            if (last.HasValue)
            {
                RedoQueue.RemoveLast();
                last.Value.action();
                UndoQueue.AddLast(last.Value);
            }
        }

        /// <summary>
        /// Removes, as one undoable step, every spot whose centre lies strictly inside the
        /// selection and every line crossing it strictly, judging rows by y and columns by x. The
        /// targets are fixed into arrays first, so undo and redo act on the same objects whatever
        /// the selection later becomes. Undo appends them at the end of the collections, not at
        /// their old indices.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void DeleteEverything()
        {
            // Construct AcitonQueue
            var toDeleteSpots = Spots.Where(s => s.Center.X > OperationRect.Left && s.Center.X < OperationRect.Right && s.Center.Y > OperationRect.Top && s.Center.Y < OperationRect.Bottom).ToArray();
            var toDelete = RCs.Where(s => (s.IsRow && OperationRect.Top < s.Value && OperationRect.Bottom > s.Value) || (!s.IsRow && OperationRect.Left < s.Value && OperationRect.Right > s.Value)).ToArray();
            if (toDelete.Length != 0 || toDeleteSpots.Length != 0)
            {
                ActionUndoable(() =>
                {
                    foreach (var del in toDelete)
                    {
                        RCs.Remove(del);
                    }
                    foreach (var del in toDeleteSpots)
                    {
                        Spots.Remove(del);
                    }

                }, () =>
                {
                    foreach (var del in toDelete)
                    {
                        RCs.Add(del);
                    }
                    foreach (var del in toDeleteSpots)
                    {
                        Spots.Add(del);
                    }
                });
            }
            else
            {
                MessageBox.Show("Nothing Selected For Deletion");
            }
        }

        /// <summary>
        /// Same strict-inside rule as DeleteEverything, limited to spots; an empty result only
        /// shows a hint.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void DeleteSpots()
        {
            var toDeleteSpots = Spots.Where(s => s.Center.X > OperationRect.Left && s.Center.X < OperationRect.Right && s.Center.Y > OperationRect.Top && s.Center.Y < OperationRect.Bottom).ToArray();
            if (toDeleteSpots.Length != 0)
            {
                ActionUndoable(() =>
                {
                    foreach (var del in toDeleteSpots)
                    {
                        Spots.Remove(del);
                    }
                }, () =>
                {
                    foreach (var del in toDeleteSpots)
                    {
                        Spots.Add(del);
                    }
                });
            }
            else
            {
                MessageBox.Show("No Spots Selected. \n Please drag with right button to select.");
            }
        }

        /// <summary>
        /// The parameter picks the kind: "Row" removes row lines inside the selection's vertical
        /// span, "Col" removes column lines inside its horizontal span, and any other value removes
        /// both.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void DeleteRowCols(object deleteType)
        {
            LineRC[] toDelete=null;
            if(deleteType as string == "Row")
            {
                toDelete = RCs.Where(s => s.IsRow && OperationRect.Top < s.Value && OperationRect.Bottom > s.Value).ToArray();
            }
            else if(deleteType as string == "Col")
            {
                toDelete = RCs.Where(s => !s.IsRow && OperationRect.Left < s.Value && OperationRect.Right > s.Value).ToArray();
            }
            else
            {
                toDelete = RCs.Where(s => (s.IsRow&& OperationRect.Top < s.Value && OperationRect.Bottom > s.Value) || (!s.IsRow && OperationRect.Left < s.Value && OperationRect.Right > s.Value)).ToArray();
            }

            if (toDelete.Length != 0)
            {
                ActionUndoable(() =>
                {
                    foreach (var del in toDelete)
                    {
                        RCs.Remove(del);
                    }
                }, () =>
                {
                    foreach (var del in toDelete)
                    {
                        RCs.Add(del);
                    }
                });
            }
            else
            {
                MessageBox.Show("No row/col line Selected. \n Please drag with right button to select.");
            }
        }

        /// <summary>
        /// Parameter "Row" adds a row at the operating point's y; anything else adds a column at
        /// its x.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void AddRowCol(object type)
        {
            var newRC = new LineRC(type as string == "Row");
            newRC.Value = newRC.IsRow ? OperatingPoint.Y : OperatingPoint.X;
            ActionUndoable(() =>
            {
                RCs.Add(newRC);
            }, () =>
            {
                RCs.Remove(newRC);
            });
        }

        /// <summary>
        /// Fills the selection with evenly spaced lines, both edges included. For Top = 100, Height
        /// = 220 and 12 rows the spacing is 220 / 11 = 20, giving rows at 100, 120 … 320. "Rows"
        /// adds only rows, "Cols" only columns, and anything else both. Counts must be 2 to 256,
        /// which keeps the divisor non-zero; an invalid row count returns before columns are
        /// considered.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void AddRowsCols(object type)
        {
            // Construct AcitonQueue
            bool addRows = true, addCols = true;
            if (type as string == "Rows") addCols = false;
            if (type as string == "Cols") addRows = false;
            var toAdd = new List<LineRC>();
            if (OperationRect.Width == 0 || OperationRect.Height == 0)
            {
                MessageBox.Show("Darg to select area first");
                return;
            }
            if (addRows)
            {
                if (ToAddNRow < 2 || ToAddNRow > 256)
                {
                    MessageBox.Show("Invalid Row Number");
                    return;
                }
                toAdd.AddRange(Enumerable.Range(0,
                    ToAddNRow).Select(s => new LineRC(true) { Value = OperationRect.Top + s * OperationRect.Height / (ToAddNRow - 1) }));
            }
            if (addCols)
            {
                if (ToAddNCol < 2 || ToAddNCol > 256)
                {
                    MessageBox.Show("Invalid Col Number");
                    return;
                }
                toAdd.AddRange(Enumerable.Range(0,
                    ToAddNCol).Select(s => new LineRC(false) { Value = OperationRect.Left + s * OperationRect.Width / (ToAddNCol - 1) }));
            }
            ActionUndoable(() =>
            {
                foreach (var del in toAdd)
                {
                    RCs.Add(del);
                }
            }, () =>
            {
                foreach (var del in toAdd)
                {
                    RCs.Remove(del);
                }
            });
        }

        /// <summary>
        /// Adds one spot of the current default radius at the operating point as an undoable step.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void AddSpot()
        {
            var sp = new Circle
            {
                Center = new Point(OperatingPoint.X, OperatingPoint.Y),
                Radius = SpotPixRadius
            };
            ActionUndoable(() => { Spots.Add(sp); }, () => { Spots.Remove(sp); });
        }

        /// <summary>
        /// Replaces the spots inside the selection with one spot per intersection of the lines that
        /// lie within it, bounds included, as a single undoable step.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void AddSpots()
        {
            // Construnct action queue
            var toRemove = SpotsInOperationRect.ToList();
            var toAdd = new List<Circle>();
            var rows = RCs.Where(s => s.IsRow && s.Value >= OperationRect.Top && s.Value <= OperationRect.Bottom).ToList();
            rows.Sort();
            var cols = RCs.Where(s => !s.IsRow && s.Value >= OperationRect.Left && s.Value <= OperationRect.Right).ToList();
            rows.Sort();
            for (int i = 0; i < rows.Count; i++)
            {
                for (int j = 0; j < cols.Count; j++)
                {
                    toAdd.Add(new Circle { Center = new Point(cols[j].Value, rows[i].Value), Radius = SpotPixRadius });
                }
            }
            ActionUndoable(() =>
            {
                foreach (var t in toRemove)
                {
                    Spots.Remove(t);
                }
                foreach (var t in toAdd)
                {
                    Spots.Add(t);
                }
            }, () =>
            {
                foreach (var t in toRemove)
                {
                    Spots.Add(t);
                }
                foreach (var t in toAdd)
                {
                    Spots.Remove(t);
                }
            });
        }

        /// <summary>
        /// Derives the calibration from the outermost marked lines and a .gal file's outer bounds,
        /// pairing the extreme lines with the layout's edges. Example: a layout Left of 5000 and
        /// Right of 15000 with column lines at pixels 100 and 2100 gives a resolution of 10000 /
        /// 2000 = 5 and a start of 5000 - 100 * 5 = 4500. Any exception, including Min on an empty
        /// set when no rows or columns exist, shows the .gal read message.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void PositionCalibrate()
        {
            try
            {
                if (MessageBox.Show("Please Confirm top bottom left right most rows and cols are correctly marked.", "Gal Position Calibrate", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    return;
                }

                var dialog = new OpenFileDialog { Filter = "*.gal|*.gal" };
                if (dialog.ShowDialog() == true)
                {
                    var galDiscription = new GalFileDiscription(new StreamReader(dialog.FileName));
                    double colResolution = 0, rowResolution = 0;
                    double colStart = 0, rowStart = 0;

                    var colCoordinates = RCs.Where(s => !s.IsRow).Select(s => s.Value).ToArray();
                    var colMin = colCoordinates.Min();
                    var colMax = colCoordinates.Max();
                    colResolution = (galDiscription.Right - galDiscription.Left) / (colMax - colMin);
                    colStart = galDiscription.Left - colMin * colResolution;
                    var rowCoordinates = RCs.Where(s => s.IsRow).Select(s => s.Value).ToArray();
                    var rowMin = rowCoordinates.Min();
                    var rowMax = rowCoordinates.Max();
                    rowResolution = (galDiscription.Bottom - galDiscription.Top) / (rowMax - rowMin);
                    rowStart = galDiscription.Top - rowMin * rowResolution;

                    // Assigning the tuple goes through the VisionAnchor setter, which also saves
                    // it and enables calibration.
                    VisionAnchor = (colStart, rowStart, colResolution, rowResolution);
                }
            }
            catch
            {
                MessageBox.Show(".gal File Read Error");
            }
        }

        /// <summary>
        /// Adds the chosen layout's left, right, top and bottom bounds as lines using the inverse
        /// mapping, pixel = (coordinate - Start) / Resolution, which shows where the current
        /// calibration puts the layout's edges.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void AddCalibrationLine()
        {
            // Construnct action queue
            try
            {
                var dialog = new OpenFileDialog { Filter = "*.gal|*.gal" };
                if (dialog.ShowDialog() == true)
                {
                    var galDiscription = new GalFileDiscription(new StreamReader(dialog.FileName));

                    var toAdd = new List<LineRC>
                    {
                        new LineRC(false) { Value = (galDiscription.Left - VisionAnchor.ColStart) / VisionAnchor.ColResolution },
                        new LineRC(false) { Value = (galDiscription.Right - VisionAnchor.ColStart) / VisionAnchor.ColResolution },
                        new (true) { Value = (galDiscription.Top - VisionAnchor.RowStart) / VisionAnchor.RowResolution },
                        new (true) { Value = (galDiscription.Bottom - VisionAnchor.RowStart) / VisionAnchor.RowResolution }
                    };
                    ActionUndoable(() =>
                    {
                        foreach (var l in toAdd)
                        {
                            RCs.Add(l);
                        }
                    }, () =>
                    {
                        foreach (var l in toAdd)
                        {
                            RCs.Remove(l);
                        }
                    });
                }
            }
            catch
            {
                MessageBox.Show(".gal File Read Error");
            }
        }

        /// <summary>
        /// Replaces the whole plate-to-name mapping with the chosen file's content;
        /// SampleSpotsEnumerable reads names from it.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void ImportPlatesCSV()
        {
            try
            {
                var dialog = new OpenFileDialog { Filter = "*.plates.csv|*.plates.csv" };
                if (dialog.ShowDialog() == true)
                {
                    PlateToNameMapping = ArrayMapper.ReadArrayCSV(new StreamReader(dialog.FileName, UTF8Encoding.UTF8));
                    MessageBox.Show("Successfully import csv file!");
                }

                ImportCsvFlag = true;
            }
            catch (Exception ep)
            {
                MessageBox.Show(ep.Message);
            }
        }


        /// <summary>
        /// A null argument makes ImportGal prompt for a file. Spots are generated only when a
        /// layout is loaded afterwards, and the default argument is not a bool, so unassigned spots
        /// are kept.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void ImportGalAllInOne()
        {
            ImportGal(null);
            if (GalDiscription != null) GenerateSpots();
        }

        /// <summary>
        /// Returns true only when a file was chosen and parsed. Cancelling returns false silently,
        /// and a parse exception shows a message. GalDiscription changes only on success.
        /// </summary>
        private bool ShowAskGalDialogue()
        {
            var dialog = new OpenFileDialog { Filter = "*.gal|*.gal" };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var gal = new GalFileDiscription(new StreamReader(dialog.FileName));
                    if (gal != null)
                    {
                        GalDiscription = gal;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    MessageBox.Show("Gal File Read Failed");
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Fits the layout's line grid onto the existing lines. Layout positions are converted to
        /// pixels and paired greedily with existing lines closer than half the smallest pitch.
        /// Unpaired layout positions are placed by interpolating between paired ones. Unpaired
        /// existing lines and spots too wide for the pitch are removed, all in one undoable step. A
        /// null argument prompts for a file, and any other value reuses the loaded layout.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void ImportGal(object obj)
        {
            // Construnct action queue
            try
            {
                if (!CalibrationAvaliable)
                {
                    MessageBox.Show(  "Position Calibration Data Not Avaliable. \n Please Manually Mark Top, Bottom, Left, Right Row/Cols,\n and Calibrate in Advanced Mode");
                    return;
                }
                if(obj == null)
                {
                    if (!ShowAskGalDialogue())
                    {
                        return;
                    }
                    else
                    {
                        MessageBox.Show("Successfully import gal file!");
                    }
                }
                var toRemove = new List<LineRC>();
                var toAdd = new List<LineRC>();
                if (GalDiscription == null) return;

                // The smallest pitch over all blocks, converted to pixels, sets both the pairing
                // tolerance of half a pitch and the largest allowed spot diameter.
                var minRowSpacing = double.PositiveInfinity;
                var minColSpacing = double.PositiveInfinity;
                foreach (var bls in GalDiscription.GalBlocks)
                {
                    minRowSpacing = Math.Min(bls.RowSpacing, minRowSpacing);
                    minColSpacing = Math.Min(bls.ColSpacing, minColSpacing);
                }
                minRowSpacing /= VisionAnchor.RowResolution;
                minColSpacing /= VisionAnchor.ColResolution;
                var maxSpotDia = Math.Min(minColSpacing, minRowSpacing);
                var existingCols = RCs.Where(s => !s.IsRow).ToList();
                var colCandidates = new List<double>();
                // Column candidates come only from the first row of blocks, GalBlocks[0, j], so
                // lower block rows add no columns.
                for (int j = 0; j < GalDiscription.GalBlocks.GetLength(1); j++)
                {
                    var gbl = GalDiscription.GalBlocks[0, j];
                    for (int i = 0; i < gbl.NCol; i++)
                    {
                        var coord = (gbl.Left + gbl.ColSpacing * i - VisionAnchor.ColStart) / VisionAnchor.ColResolution;
                        colCandidates.Add(coord);
                    }
                }
                colCandidates.Sort();
                existingCols.Sort((x, y) => x.Value.CompareTo(y.Value));
                var colMatch = new LineRC[colCandidates.Count];
                var hasFinishedMatch = false;
                // Each pass finds the closest pairing of an unpaired candidate with a pooled line.
                // If their gap is under half the column pitch, it records the pair and removes
                // that line from the pool; the loop ends when the closest gap is too large. Both
                // lists are sorted, so one forward sweep of colIndex gives each candidate's
                // nearest line on either side.
                while (!hasFinishedMatch)
                {
                    var colIndex = 0;
                    // Smallest gap in pixels found in this pass; both neighbours are compared by
                    // plain difference.
                    var minSqr = double.MaxValue;
                    var bestCandidate = 0;
                    var bestMatch = 0;
                    for (int i = 0; i < colCandidates.Count; i++)
                    {
                        if (colMatch[i] != null)
                        {
                            continue;
                        }
                        while (colIndex < existingCols.Count && existingCols[colIndex].Value < colCandidates[i])
                        {
                            colIndex++;
                        }
                        if (colIndex != 0 && colCandidates[i] - existingCols[colIndex - 1].Value < minSqr)
                        {
                            minSqr = colCandidates[i] - existingCols[colIndex - 1].Value;
                            bestCandidate = i;
                            bestMatch = colIndex - 1;
                        }
                        // Once every remaining line lies left of this candidate, later candidates
                        // are only farther from them, so the sweep ends.
                        if (colIndex == existingCols.Count) break;
                        if (existingCols[colIndex].Value - colCandidates[i] < minSqr)
                        {
                            minSqr = existingCols[colIndex].Value - colCandidates[i];
                            bestCandidate = i;
                            bestMatch = colIndex;
                        }
                    }

                    if (minSqr < minColSpacing/2)
                    {
                        colMatch[bestCandidate] = existingCols[bestMatch];
                        existingCols.RemoveAt(bestMatch);
                    }
                    else
                    {
                        hasFinishedMatch = true;
                    }
                }

                // Paired lines were already taken out of existingCols, so what remains here are
                // lines with no layout counterpart.
                foreach (var col in existingCols)
                {
                    if (!colMatch.Contains(col))
                    {
                        toRemove.Add(col);
                    }
                }

                var matchedCount = colMatch.Where(s => s is not null).Count();

                // With two or more pairs, each stretch between consecutive paired candidates gets
                // its own map, pixel = k * candidate + b, through the two paired lines. The first
                // stretch also covers candidates before the first pair, and the last stretch those
                // after the last pair. Example: candidates 100, 120, 140 and 160, with the first
                // paired to 102 and the last to 164, give k = 62 / 60 ≈ 1.033 and b ≈ -1.33,
                // placing the middle lines near 122.7 and 143.3.
                if (matchedCount > 1)
                {
                    var lastMatch = -1;
                    var matchIndex = 0;
                    for (int i = 0; i < colMatch.Length; i++)
                    {
                        if (colMatch[i] is not null)
                        {
                            if (lastMatch >= 0)
                            {
                                var k = (colMatch[i].Value - colMatch[lastMatch].Value) / (colCandidates[i] - colCandidates[lastMatch]);
                                var b = colMatch[i].Value - k * colCandidates[i];
                                if (matchIndex == 1)
                                {
                                    for (int j = 0; j < lastMatch; j++)
                                    {
                                        toAdd.Add(new LineRC(false) { Value = colCandidates[j] * k + b });
                                    }
                                }
                                if (matchIndex == matchedCount - 1)
                                {
                                    for (int j = i + 1; j < colCandidates.Count; j++)
                                    {
                                        toAdd.Add(new LineRC(false) { Value = colCandidates[j] * k + b });
                                    }
                                }
                                for (int j = lastMatch + 1; j < i; j++)
                                {
                                    toAdd.Add(new LineRC(false) { Value = colCandidates[j] * k + b });
                                }
                            }
                            lastMatch = i;
                            matchIndex++;
                        }
                    }
                }
                else
                {
                    // With one pair, every unpaired candidate shifts by that pair's difference;
                    // with none, candidates are used exactly where the calibration puts them.
                    var offset = 0d;
                    if (matchedCount == 1)
                    {
                        for (int i = 0; i < colCandidates.Count; i++)
                        {
                            if (colMatch[i] is not null)
                            {
                                offset = colMatch[i].Value - colCandidates[i];
                                break;
                            }
                        }
                    }
                    for (int i = 0; i < colCandidates.Count; i++)
                    {
                        if (colMatch[i] is null)
                        {
                            toAdd.Add(new LineRC(false) { Value = colCandidates[i] + offset });
                        }
                    }
                }

                {
                    // Rows repeat the column procedure, taking candidates from the first column of
                    // blocks and matching them against row lines.
                    var existingRows = RCs.Where(s => s.IsRow).ToList();
                    var rowCandidates = new List<double>();
                    for (int j = 0; j < GalDiscription.GalBlocks.GetLength(0); j++)
                    {
                        var gbl = GalDiscription.GalBlocks[j, 0];
                        for (int i = 0; i < gbl.NRow; i++)
                        {
                            var coord = (gbl.Top + gbl.RowSpacing * i - VisionAnchor.RowStart) / VisionAnchor.RowResolution;
                            rowCandidates.Add(coord);
                        }
                    }
                    rowCandidates.Sort();
                    existingRows.Sort((x, y) => x.Value.CompareTo(y.Value));
                    var rowMatch = new LineRC[rowCandidates.Count];
                    hasFinishedMatch = false;
                    while (!hasFinishedMatch)
                    {
                        var rowIndex = 0;
                        var minSqr = double.MaxValue;
                        var bestCandidate = 0;
                        var bestMatch = 0;
                        for (int i = 0; i < rowCandidates.Count; i++)
                        {
                            if (rowMatch[i] != null)
                            {
                                continue;
                            }
                            while (rowIndex < existingRows.Count && existingRows[rowIndex].Value < rowCandidates[i])
                            {
                                rowIndex++;
                            }
                            if (rowIndex != 0 && rowCandidates[i] - existingRows[rowIndex - 1].Value < minSqr)
                            {
                                minSqr = rowCandidates[i] - existingRows[rowIndex - 1].Value;
                                bestCandidate = i;
                                bestMatch = rowIndex - 1;
                            }
                            if (rowIndex == existingRows.Count) break;
                            if (existingRows[rowIndex].Value - rowCandidates[i] < minSqr)
                            {
                                minSqr = existingRows[rowIndex].Value - rowCandidates[i];
                                bestCandidate = i;
                                bestMatch = rowIndex;
                            }
                        }
                            
                        if (minSqr < minRowSpacing / 2)
                        {
                            rowMatch[bestCandidate] = existingRows[bestMatch];
                            existingRows.RemoveAt(bestMatch);
                        }
                        else
                        {
                            hasFinishedMatch = true;
                        }
                    }


                    foreach (var row in existingRows)
                    {
                        if (!rowMatch.Contains(row))
                        {
                            toRemove.Add(row);
                        }
                    }

                    matchedCount = rowMatch.Where(s => s is not null).Count();

                    if (matchedCount > 1)
                    {
                        var lastMatch = -1;
                        var matchIndex = 0;
                        for (int i = 0; i < rowMatch.Length; i++)
                        {
                            if (rowMatch[i] is not null)
                            {
                                if (lastMatch >= 0)
                                {
                                    var k = (rowMatch[i].Value - rowMatch[lastMatch].Value) / (rowCandidates[i] - rowCandidates[lastMatch]);
                                    var b = rowMatch[i].Value - k * rowCandidates[i];
                                    if (matchIndex == 1)
                                    {
                                        for (int j = 0; j < lastMatch; j++)
                                        {
                                            toAdd.Add(new LineRC(true) { Value = rowCandidates[j] * k + b });
                                        }
                                    }
                                    if (matchIndex == matchedCount - 1)
                                    {
                                        for (int j = i + 1; j < rowCandidates.Count; j++)
                                        {
                                            toAdd.Add(new LineRC(true) { Value = rowCandidates[j] * k + b });
                                        }
                                    }
                                    for (int j = lastMatch + 1; j < i; j++)
                                    {
                                        toAdd.Add(new LineRC(true) { Value = rowCandidates[j] * k + b });
                                    }
                                }
                                lastMatch = i;
                                matchIndex++;
                            }
                        }
                    }
                    else
                    {
                        var offset = 0d;
                        if (matchedCount == 1)
                        {
                            for (int i = 0; i < rowCandidates.Count; i++)
                            {
                                if (rowMatch[i] is not null)
                                {
                                    offset = rowMatch[i].Value - rowCandidates[i];
                                    break;
                                }
                            }
                        }
                        for (int i = 0; i < rowCandidates.Count; i++)
                        {
                            if (rowMatch[i] is null)
                            {
                                toAdd.Add(new LineRC(true) { Value = rowCandidates[i] + offset });
                            }
                        }
                    }
                }

                // Spots wider than the smallest pitch are dropped; this check uses the radii from
                // before the resize below.
                var spsToRemove = new List<Circle>();
                foreach (var sp in Spots)
                {
                    if (sp.Radius + sp.Radius > maxSpotDia)
                    {
                        spsToRemove.Add(sp);
                    }
                }
                // Sets the default diameter to 60 % of the first block's column spacing; the
                // setter resizes all current spots at once, outside the undo entry recorded next.
                SpotDiameterMicron = GalDiscription.GalBlocks[0, 0].ColSpacing * 0.6;
                    
                // Redo removes the oversized spots, adds the new lines and removes the unpaired
                // ones; undo reverses each list.
                ActionUndoable(() =>
                {
                    foreach (var i in spsToRemove)
                    {
                        Spots.Remove(i);
                    }
                    foreach (var i in toAdd)
                    {
                        RCs.Add(i);
                    }
                    foreach (var i in toRemove)
                    {
                        RCs.Remove(i);
                    }
                }, () =>
                {
                    foreach (var i in spsToRemove)
                    {
                        Spots.Add(i);
                    }
                    foreach (var i in toRemove)
                    {
                        RCs.Add(i);
                    }
                    foreach (var i in toAdd)
                    {
                        RCs.Remove(i);
                    }
                });
            }
            catch (Exception)
            {
                // Any exception from the whole import and fitting shows this same message.
                MessageBox.Show(".gal File Read Error");
            }
        }

        /// <summary>
        /// Makes every row/column intersection hold a spot: intersections with an assigned spot
        /// keep it, and empty ones get a new spot of default radius. Only a boxed bool true, as
        /// passed from code, also removes spots that MapSpotsRC left unassigned. A command
        /// parameter of any other type only adds. Either way it is one undoable step.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void GenerateSpots(object clearUnrelated = null)
        {
            var spots = MapSpotsRC(out var rows, out var cols);
            var toAdd = new List<Circle>();
            var toRemove = new HashSet<Circle>(Spots);
            for (int i = 0; i < spots.GetLength(0); i++)
            {
                for (int j = 0; j < spots.GetLength(1); j++)
                {
                    if (spots[i, j] != null)
                    {
                        toRemove.Remove(spots[i, j]!);
                    }
                    else
                    {
                        toAdd.Add(new Circle { Center = new Point(cols[j], rows[i]), Radius = SpotPixRadius });
                    }
                }
            }

            if (clearUnrelated is bool clrUnrl && clrUnrl == true)
            {
                ActionUndoable(() =>
                {
                    foreach (var t in toAdd)
                    {
                        Spots.Add(t);
                    }
                    foreach (var t in toRemove)
                    {
                        Spots.Remove(t);
                    }
                }, () =>
                {
                    foreach (var t in toAdd)
                    {
                        Spots.Remove(t);
                    }
                    foreach (var t in toRemove)
                    {
                        Spots.Add(t);
                    }
                });
            }
            else
            {
                ActionUndoable(() =>
                {
                    foreach (var t in toAdd)
                    {
                        Spots.Add(t);
                    }
                }, () =>
                                        {
                    foreach (var t in toAdd)
                    {
                        Spots.Remove(t);
                    }
                });
            }
        }

        /// <summary>
        /// Shifts every row line down by one row pitch of the first block, in pixels, then
        /// regenerates spots. The preceding Undo reverts whatever entry is last. After LoadImage or
        /// an earlier move, that is the GenerateSpots(true) entry, so spots are rebuilt from the
        /// set before generation while earlier shifts stay. Without a loaded layout nothing
        /// happens.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void MoveOneRowDown()
        {
            if (GalDiscription != null)
            {
                UndoCommand.Execute(null); // Undo the last action first.

                var disReal = GalDiscription.GalBlocks[0, 0].RowSpacing;
                var dis = disReal/VisionAnchor.RowResolution;
                ActionUndoable(() =>
                {
                    foreach(var r in RCs)
                    {
                        if(r.IsRow)
                        {
                            r.Value += dis;
                        }
                    }
                }, () =>
                {
                    foreach (var r in RCs)
                    {
                        if (r.IsRow)
                        {
                            r.Value -= dis;
                        }
                    }
                });
                GenerateSpots(true);
            }
        }


        /// <summary>
        /// Mirror of MoveOneRowDown, shifting row lines up by one row pitch.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void MoveOneRowUp()
        {
            if (GalDiscription != null)
            {
                UndoCommand.Execute(null); // Undo the last action first.

                var disReal = GalDiscription.GalBlocks[0, 0].RowSpacing;
                var dis = disReal/VisionAnchor.RowResolution;
                ActionUndoable(() =>
                {
                    foreach (var r in RCs)
                    {
                        if (r.IsRow)
                        {
                            r.Value -= dis;
                        }
                    }
                }, () =>
                {
                    foreach (var r in RCs)
                    {
                        if (r.IsRow)
                        {
                            r.Value += dis;
                        }
                    }
                });
                GenerateSpots(true);
            }
        }

        /// <summary>
        /// Same pattern for column lines, shifting them right by one column pitch of the first
        /// block.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void MoveOneColRight()
        {
            if (GalDiscription != null)
            {
                UndoCommand.Execute(null); // Undo the last action first.

                var disReal = GalDiscription.GalBlocks[0, 0].ColSpacing;
                var dis = disReal / VisionAnchor.ColResolution;
                ActionUndoable(() =>
                {
                    foreach (var r in RCs)
                    {
                        if (!r.IsRow)
                        {
                            r.Value += dis;
                        }
                    }
                }, () =>
                {
                    foreach (var r in RCs)
                    {
                        if (!r.IsRow)
                        {
                            r.Value -= dis;
                        }
                    }
                });
                GenerateSpots(true);
            }
        }

        /// <summary>
        /// Mirror of MoveOneColRight, shifting column lines left by one column pitch.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void MoveOneColLeft()
        {
            if (GalDiscription != null)
            {
                UndoCommand.Execute(null); // Undo the last action first.

                var disReal = GalDiscription.GalBlocks[0, 0].ColSpacing;
                var dis = disReal / VisionAnchor.ColResolution;
                ActionUndoable(() =>
                {
                    foreach (var r in RCs)
                    {
                        if (!r.IsRow)
                        {
                            r.Value -= dis;
                        }
                    }
                }, () =>
                {
                    foreach (var r in RCs)
                    {
                        if (!r.IsRow)
                        {
                            r.Value += dis;
                        }
                    }
                });
                GenerateSpots(true);
            }
        }

        /// <summary>
        /// Nudges the selected spots toward nearby brightness peaks, using the smallest selected
        /// radius as the search distance; any exception shows a message box.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void AutoMoveSpotsOperation()
        {
            try
            {
                if (SpotsInOperationRect.Any())
                {
                    var ccc = SpotsInOperationRect.Min(s => s.Radius);
                    AutoMoveSpots(OriginalMonoMat, SpotsInOperationRect, (int)ccc, 1);
                }
                else
                {
                    MessageBox.Show("Drag to Select Spots First");
                }
            }
            catch
            {
                MessageBox.Show("Moving Spots Error");
            }
        }

        /// <summary>
        /// Searches a Gaussian-smoothed float copy of the image around each circle. A circle moves
        /// to the brightest smoothed pixel within maxMotion of its centre only when that pixel
        /// beats the centre value times brightCut and is also the brightest in a square window of
        /// about 1.5 times maxMotion. Example: maxMotion 18 gives a 37 pixel kernel with sigma 9
        /// and a window of ±28 pixels. Centres are changed directly, outside the undo list, and the
        /// moved circles are returned.
        /// </summary>
        private unsafe List<Circle> AutoMoveSpots(Mat img, IEnumerable<Circle> circs, int maxMotion, float brightCut = 1f)
        {
            using var tempMat = new Mat();
            img.ConvertTo(tempMat, MatType.CV_32FC1);
            Cv2.GaussianBlur(tempMat, tempMat, new OpenCvSharp.Size(maxMotion * 2 + 1, maxMotion * 2 + 1), maxMotion / 2, 0, borderType: BorderTypes.Reflect);
            var actionList = new List<(Circle spot, Point newPosition)>();
            foreach (var circ in circs)
            {
                int maxMotionExtended = (int)(maxMotion * 1.5 + 1);
                int yStart = 0, xStart;
                // The window is clipped to the image; xStart is clipped at 0 because yStart is
                // still 0 here.
                xStart = Math.Max(yStart, (int)circ.Center.X - maxMotionExtended);
                var xEnd = Math.Min(img.Width, (int)circ.Center.X + maxMotionExtended);
                yStart = Math.Max(0, (int)circ.Center.Y - maxMotionExtended);
                var yEnd = Math.Min(img.Height, (int)circ.Center.Y + maxMotionExtended);
                var ptr = (float*)tempMat.DataPointer;
                var maxIdex = -1;

                // Both running maxima start at the scaled centre value, so a pixel counts only
                // when it is strictly brighter.
                var currentV = ptr[(int)circ.Center.X + (int)circ.Center.Y * img.Width] * brightCut;
                var maxGlobalIndex = -1;
                var maxGlobalV = ptr[(int)circ.Center.X + (int)circ.Center.Y * img.Width] * brightCut;

                for (int i = xStart; i < xEnd; i++)
                {
                    for (int j = yStart; j < yEnd; j++)
                    {
                        var index = i + j * tempMat.Width;
                        if (ptr[index] > maxGlobalV)
                        {
                            maxGlobalV = ptr[index];
                            maxGlobalIndex = index;
                        }
                        if ((i - circ.Center.X) * (i - circ.Center.X) + (j - circ.Center.Y) * (j - circ.Center.Y) < maxMotion * maxMotion)
                        {
                            if (ptr[index] > currentV)
                            {
                                currentV = ptr[index];
                                maxIdex = index;
                            }
                        }
                    }
                }

                // If a brighter pixel lies in the window but outside the disc, the indices differ
                // and the circle stays where it is.
                if (maxIdex != -1 && maxGlobalIndex == maxIdex)
                {
                    // The flat index splits into x, the remainder by width, and y, the quotient;
                    // the new Point takes them in that order.
                    var newY = maxIdex % tempMat.Width;
                    var newX = maxIdex / tempMat.Width;
                    actionList.Add((circ, new Point(newY, newX)));
                }
            }

            var originalActionList = actionList.Select(s => (s.spot, s.spot.Center)).ToList();
            foreach (var act in actionList)
            {
                act.spot.Center = act.newPosition;
            } 


            return originalActionList.Select(s => s.spot).ToList();
        }

        /// <summary>
        /// Pointer position that the next step of a line drag is measured from.
        /// </summary>
        private Point MovingRCCt { get; set; }= new Point(0,0);
        /// <summary>
        /// A line drag is active exactly while MovingRCUndo holds a snapshot.
        /// </summary>
        public bool IsMovingRC => MovingRCUndo != null;
        private Action? MovingRCUndo = null;
        public bool GenerateSpotsAfterRCMoving { get; set; }
        /// <summary>
        /// Reverts the last entry, then starts a line drag anchored at the pointer and marks
        /// CompleteMovingRC to regenerate spots afterwards.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void MoveRCRegenerateSpots()
        {
            UndoCommand.Execute(null);
            GenerateSpotsAfterRCMoving = true;
            BeginMovingRC(MousePos);
        }

        /// <summary>
        /// Starts a line drag by capturing every line's value into the restore action and recording
        /// the anchor; MousePos then moves lines until CompleteMovingRC. With no lines, no drag
        /// starts.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void BeginMovingRC(Point mousePt)
        {
            if (RCs.Count == 0)
            {
                MessageBox.Show("No Row/Col");
                return;
            }
            var actionList = RCs.Select(s => (s, s.Value)).ToList() ;
            MovingRCUndo = () =>
            {
                foreach(var i in actionList)
                {
                    i.s.Value = i.Value;
                }
            };
            MovingRCCt = mousePt;
        }

        /// <summary>
        /// Ends a line drag: the final values become the forward action and the start snapshot the
        /// undo action. ActionUndoable runs the forward action at once, which only rewrites the
        /// current values. It consumes the snapshot from BeginMovingRC and clears it, so MousePos
        /// stops moving lines.
        /// </summary>
        public void CompleteMovingRC()
        {
            var actionList = RCs.Select(s => (s, s.Value)).ToList();
            Action undoAct = () =>
            {
                foreach (var i in actionList)
                {
                    i.s.Value = i.Value;
                }
            };
            ActionUndoable(undoAct, MovingRCUndo);
            MovingRCUndo = null;
            if (GenerateSpotsAfterRCMoving)
            {
                GenerateSpotsAfterRCMoving = false;
                GenerateSpots(true);
            }
        }

        public bool IsMovingSpots => MovingSpotsUndo != null;
        private Point MovingSpotsCt { get; set; }= new Point(0, 0);
        private List<Circle> MovingSpots { get; init; } = new();
        Action? MovingSpotsUndo;
        /// <summary>
        /// Starts a spot drag on the selected spots: it captures their centres, copies them into
        /// MovingSpots, clears the selection and anchors the drag at their centroid. The copy must
        /// come before the selection is cleared, because SpotsInOperationRect is re-evaluated on
        /// each use. With the anchor at the centroid, the first pointer update moves the group so
        /// its centroid lands under the pointer.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void BeginMovingSpots()
        {
            // Construct AcitonQueue
            if (SpotsInOperationRect.Any())
            {
                var actionList = SpotsInOperationRect.Select(s => (s, s.Center)).ToList();

                MovingSpots.Clear();
                MovingSpots.AddRange(SpotsInOperationRect);
                OperationRect = new Rect(0, 0, 0, 0);
                MovingSpotsUndo = () =>
                {
                    foreach (var i in actionList)
                    {
                        i.s.Center = i.Center;

                    }
                };
                var averageX = MovingSpots.Average(s => s.Center.X);
                var averageY = MovingSpots.Average(s => s.Center.Y);
                MovingSpotsCt = new Point(averageX, averageY);
            }
            else
            {
                MessageBox.Show("No Spots Selected,\nDrag To Select Spots First.");
            }
        }

        /// <summary>
        /// Records the finished drag as one undo entry, with the final centres as the forward
        /// action and the snapshot as the undo action, then ends drag mode and empties MovingSpots.
        /// </summary>
        public void CompleteMovingSpots()
        {
            var actionList = MovingSpots.Select(s => (s, s.Center)).ToList();
            Action undoAct = () =>
            {
                foreach (var i in actionList)
                {
                    i.s.Center = i.Center;
                }
            };
            ActionUndoable(undoAct, MovingSpotsUndo);
            MovingSpotsUndo = null;
            MovingSpots.Clear();
        }

        /// <summary>
        /// Assigns each spot to at most one row/column cell. For each spot, the nearest column and
        /// row are found by walking the sorted lines until the squared distance stops shrinking.
        /// For columns 100, 150 and 200 and x = 160 the distances are 3600, 100 and 1600, so 150 is
        /// picked. Spots are sorted by distance to their intersection, and the closest one claims
        /// each cell; others stay unassigned.
        /// </summary>
        public Circle[,] MapSpotsRC(out List<double> rows, out List<double> cols)
        {
            var sampleSpots = new Circle[NRow, NCol];
            cols = RCs.Where(s => !s.IsRow).Select(s => s.Value).ToList();
            cols.Sort();
            rows = RCs.Where(s => s.IsRow).Select(s => s.Value).ToList();
            rows.Sort();
            if (rows.Count == 0 || cols.Count == 0) return sampleSpots;

            List<(Circle, int rowIndex,int colIndex,double delta)> sortedSpots = new();
            foreach(var ball in Spots)
            {
                var minSqrD1 = double.MaxValue;
                var rowIndex1 = 0;
                for (int r1 = 0; r1 < cols.Count; r1++)
                {
                    var d2 = (cols[r1] - ball.Center.X) * (cols[r1] - ball.Center.X);
                    if (d2 >= minSqrD1)
                    {
                        break;
                    }
                    minSqrD1 = d2;
                    rowIndex1 = r1;
                }
                var minSqrD2 = double.MaxValue;
                var colIndex1 = 0;
                for (int r1 = 0; r1 < rows.Count; r1++)
                {
                    var d2 = (rows[r1] - ball.Center.Y) * (rows[r1] - ball.Center.Y);
                    if (d2 >= minSqrD2)
                    {
                        break;
                    }
                    minSqrD2 = d2;
                    colIndex1 = r1;
                }
                // Stored as spot, row index, column index and distance; the row index is the one
                // found from the rows list.
                sortedSpots.Add((ball, colIndex1, rowIndex1, Math.Sqrt(minSqrD1+minSqrD2)));
            }
            sortedSpots.Sort((x, y) => x.delta.CompareTo(y.delta));
            foreach(var (ball,r,c,_) in sortedSpots)
            {
                if(sampleSpots[r,c] is null)
                {
                    sampleSpots[r, c] = ball;
                }
            }
            return sampleSpots;
        }

        /// <summary>
        /// Finds bright round spots by thresholding a background-flattened 8-bit image at a
        /// descending series of levels and keeping round contours. Each result holds the centre,
        /// the radius of a circle with the contour's area, the contour's mean squared relative
        /// deviation from that radius, and the mean 8-bit value inside the circle.
        /// </summary>
        public static List<(float x, float y, float r, float lab, float dex)> DetectCircles(Mat imgIn, double maxSpotDia = 200, double extraContrast = 1.5)
        {
            const double maxCircularity = 1.3;
            const double minCircularity = 0.7;
            double expectedMaxSpotArea = Math.PI * maxSpotDia * maxSpotDia / 4;
            using var img = new Mat();
            imgIn.ConvertTo(img, MatType.CV_32FC1, 1, 0);
            // A 256 pixel box blur estimates the background. Subtracting it and mapping through
            // value * extraContrast + 128 leaves the background near 128 and spots above it.
            using (var blured = img.Blur(new OpenCvSharp.Size(256, 256), borderType: BorderTypes.Reflect))
            {
                Cv2.Subtract(img, blured, img);
            }
            img.ConvertTo(img, MatType.CV_8UC1, extraContrast, 128);

            Cv2.MeanStdDev(img, out var mean, out var sd);
            // Levels above mean plus three standard deviations get the looser circularity bounds
            // of 0.5 to 1.5 instead of 0.7 to 1.3.
            var contrastThreshold = mean.ToDouble() + 3 * sd.ToDouble();

            int minD = 15;
            int maxD = 200;
            int[] hist = new int[256];
            for (int i = 0; i < img.Rows; i++)
            {
                for (int j = 0; j < img.Cols; j++)
                {
                    hist[img.Get<byte>(i, j)]++;
                }
            }
            List<(CircleSegment spot, float labThreshold)> spotAll = new();
            List<int> labThresholds = new();
            int total = hist.Sum();
            int thr = total / 2;
            // Builds threshold levels from the histogram. Sweeping upward, total is the count of
            // pixels above the current value. A level is recorded each time that count drops under
            // thr, and thr then shrinks in 10 % steps until it no longer exceeds the count. For a
            // 2448 by 2448 image thr starts at 2,996,352, so the first level is near the median,
            // and the sweep stops once thr is under 400.
            for (int i = 0; i < 256; i++)
            {
                total -= hist[i];
                if (total < thr)
                {
                    labThresholds.Add(i);
                    for (; total < thr; thr = thr * 9 / 10) ;
                    if (thr < 20 * 20) break;
                }
            }
            // Levels are used from brightest to darkest, and the loop ends at the first level less
            // than 5 above the mean.
            labThresholds.Reverse();
            foreach (var lab in labThresholds)
            {
                if (lab < mean.ToDouble() + 5)
                {
                    break;
                }
                using (var temp = new Mat())
                {
                    // Subtracting the level with 8-bit saturation leaves non-zero pixels only
                    // where the image exceeds it; FindContours treats those as foreground and
                    // returns outer contours only.
                    img.ConvertTo(temp, img.Type(), 1, -lab);
                    Cv2.FindContours(temp, out var paths, out var _, RetrievalModes.External, ContourApproximationModes.ApproxNone);
                    // A contour's point count serves as its perimeter and must be between 30 and
                    // 800.
                    var allContours = paths.Where(s => s.Length > 2 * minD && s.Length < maxD * 4).ToArray().Select(s => (Cv2.ContourArea(s), s)).ToArray();

                    double minCircularityExtended = minCircularity, maxCircularityExtended = maxCircularity;

                    if (lab > contrastThreshold)
                    {
                        minCircularityExtended = 0.5;
                        maxCircularityExtended = 1.5;
                    }

                    List<(OpenCvSharp.Point candidate, double ra, double d, double nor, OpenCvSharp.Point[] contour)> objs = allContours.Where(s =>
                    {
                        // Circularity is 4π times area over perimeter squared, close to 1 for a
                        // circle. A contour with more than 50 points can also pass when its mean
                        // squared relative radial deviation from the equal-area radius is under
                        // 0.03.
                        double circularity = s.Item1 * Math.PI * 4 / (s.Item2.Length * s.Item2.Length);
                        double avgDt = double.MaxValue;
                        if (s.Item2.Length > 50)
                        {
                            var center = new OpenCvSharp.Point(s.Item2.Average(pt => pt.X), s.Item2.Average(pt => pt.Y));
                            var expectedRad = Math.Sqrt(s.Item1 / Math.PI);
                            avgDt = s.Item2.Average(pt =>
                            {
                                var dis = center - pt;
                                var rad = Math.Sqrt(dis.X * dis.X + dis.Y * dis.Y);
                                var ra = (expectedRad - rad) / expectedRad;
                                return ra * ra;
                            });
                        }
                        return ((circularity > minCircularityExtended && circularity < maxCircularityExtended) || avgDt < 0.03);
                    }).Select(s =>
                    {
                        var ct = new OpenCvSharp.Point(s.Item2.Average(pt => pt.X), s.Item2.Average(pt => pt.Y));
                        var expectedRad = Math.Sqrt(s.Item1 / Math.PI);
                        var avgDt = s.Item2.Average(pt =>
                        {
                            var dis = ct - pt;
                            var rad = Math.Sqrt(dis.X * dis.X + dis.Y * dis.Y);
                            var ra = (expectedRad - rad) / expectedRad;
                            return ra * ra;
                        });
                        return (ct, expectedRad, avgDt, s.Item1, s.Item2);
                    }).ToList();


                    // Final filter: radial deviation under 0.12 and area below that of a circle of
                    // maxSpotDia. A candidate whose centre lies within its own radius of an
                    // earlier spot replaces that spot, so the result from the later, darker level
                    // wins; otherwise the candidate is appended.
                    foreach (var (candidate, ra, d, nor, contour) in objs)
                    {
                        if (d < 0.12 && nor < expectedMaxSpotArea)
                        {
                            bool Assigned = false;
                            for (int i = 0; i < spotAll.Count; i++)
                            {
                                var dis = spotAll[i].spot.Center - (Point2f)candidate;
                                if (dis.X * dis.X + dis.Y * dis.Y < ra * ra)
                                {
                                    Assigned = true;
                                    spotAll[i] = (new CircleSegment((Point2f)candidate, (float)ra), (float)d);
                                    break;
                                }
                            }
                            if (!Assigned)
                            {
                                spotAll.Add((new CircleSegment((Point2f)candidate, (float)ra), (float)d));
                            }
                        }
                    }
                }
            }

            // Brightness is the mean 8-bit value over pixels inside both the circle and the image,
            // taken from the flattened, contrast-mapped image.
            unsafe
            {
                return spotAll.Select(s =>
                {
                    var r = (int)(s.spot.Radius + 1);
                    var rsq = s.spot.Radius * s.spot.Radius;
                    var c = s.spot.Center.ToPoint();
                    var n = 0;
                    var sum = 0f;
                    for (int i = -r; i < r; i++)
                    {
                        for (int j = -r; j < r; j++)
                        {
                            if (i * i + j * j < rsq)
                            {
                                var x = c.X + i;
                                var y = c.Y + j;
                                if (x >= 0 && x < img.Width && y >= 0 && y < img.Height)
                                {
                                    n++;
                                    sum += img.DataPointer[x + y * img.Width];
                                }
                            }
                        }
                    }
                    return (s.spot.Center.X, s.spot.Center.Y, s.spot.Radius, s.labThreshold, sum / n);
                }).ToList();
            }
        }

        /// <summary>
        /// Turns detected circles into column and row line positions plus the circles lying on
        /// them. HierachicalCluster1D groups the x values and the y values, and the Mean of each
        /// division from GetDivisions(35, 3) becomes a candidate line. A circle counts only if its
        /// column and row gaps are both within its radius plus toleration. Sparse lines and circles
        /// on removed lines are then trimmed, with members brighter than highConfidence protecting
        /// them.
        /// </summary>
        public static (List<float> xPositions, List<float> yPositions,
                List<(float x, float y, float r, float lab, float dex)> matches) FindRowCols(
                    IEnumerable<(float x, float y, float r, float lab, float dex)> circles, double highConfidence, double toleration = 10,
                    int imgWidth = 2448, int imgHeight = 2448)
        {
            var ccols = new HierachicalCluster1D<(float, float, float, float, float)>(circles, s => s.Item1);
            var crows = new HierachicalCluster1D<(float, float, float, float, float)>(circles, s => s.Item2);
            var cols = ccols.RootCluster.GetDivisions(35, 3).Select(s => s.Mean).ToList();
            var rows = crows.RootCluster.GetDivisions(35, 3).Select(s => s.Mean).ToList();

            var colDivisions = new SortedList<float, List<(float x, float y, float r, float lab, float dex)>>(); // Key is right
            foreach (var col in cols)
            {
                colDivisions.Add(col, new List<(float x, float y, float r, float lab, float dex)>());
            }
            var rowDivisions = new SortedList<float, List<(float x, float y, float r, float lab, float dex)>>();
            foreach (var row in rows)
            {
                rowDivisions.Add(row, new List<(float x, float y, float r, float lab, float dex)>());
            }

            double xMax = circles.Select(s => s.x).Max() + 1;
            // Ordered row-major by x + y * xMax, where xMax exceeds every x. Two circles with the
            // same centre give the same key, and SortedList.Add throws on a repeated key.
            var matches = new SortedList<(float x, float y, float r, float lab, float dex), (float x, float y)>
                (Comparer<(float x, float y, float r, float lab, float dex)>.Create((x, y) => (x.x + x.y * xMax).CompareTo(y.x + y.y * xMax)));
            foreach (var circle in circles)
            {
                for (int i = 0; i < colDivisions.Count + 1; i++)
                {
                    // Sentinels at -imgWidth and 2 * imgWidth close the gaps before the first and
                    // after the last column, so every x falls in some gap; the product test is
                    // non-negative only for the enclosing gap.
                    float colLeft = i == 0 ? 0 - imgWidth : colDivisions.Keys[i - 1];
                    float colRight = i == colDivisions.Count ? 2 * imgWidth : colDivisions.Keys[i];
                    var leftToleration = circle.x - colLeft;
                    var rightToleration = colRight - circle.x;
                    if (leftToleration * rightToleration >= 0)
                    {
                        var ctToleration = Math.Min(leftToleration, rightToleration);
                        var guessX = leftToleration < rightToleration ? colLeft : colRight;
                        var keyIdx = leftToleration < rightToleration ? i - 1 : i;
                        if (ctToleration < circle.r + toleration)
                        {
                            for (int j = 0; j < rowDivisions.Count + 1; j++)
                            {
                                float rowTop = j == 0 ? 0 - imgHeight : rowDivisions.Keys[j - 1];
                                float rowBottom = j == rowDivisions.Count ? 2 * imgHeight : rowDivisions.Keys[j];
                                var topTolerance = circle.y - rowTop;
                                var bottomTolerance = rowBottom - circle.y;
                                if (topTolerance * bottomTolerance >= 0)
                                {
                                    var rowTolerance = Math.Min(topTolerance, bottomTolerance);
                                    var guessY = topTolerance < bottomTolerance ? rowTop : rowBottom;
                                    var keyId = topTolerance < bottomTolerance ? j - 1 : j;
                                    if (rowTolerance < circle.r + toleration)
                                    {
                                        colDivisions.Values[keyIdx].Add(circle);
                                        rowDivisions.Values[keyId].Add(circle);
                                        matches.Add(circle, (guessX, guessY));
                                        break;
                                    }
                                }
                            }
                            // The first enclosing column gap ends the search, whether or not a row
                            // was found.
                            break;
                        }
                    }
                }
            }
            int trimed = 0;
            // A line with fewer than three members and no member brighter than highConfidence is
            // removed. A circle whose recorded line is gone is dropped unless its brightness
            // reaches highConfidence. The pass repeats while circles are being dropped.
            do
            {
                trimed = 0;
                for (int i = 0; i < colDivisions.Count; i++)
                {
                    if (colDivisions.Values[i].Count < 3)
                    {
                        if (!colDivisions.Values[i].Any(s => s.dex > highConfidence))
                        {
                            colDivisions.RemoveAt(i);
                            i--;
                        }
                    }
                }
                for (int i = 0; i < rowDivisions.Count; i++)
                {
                    if (rowDivisions.Values[i].Count < 3)
                    {
                        if (!rowDivisions.Values[i].Any(s => s.dex > highConfidence))
                        {
                            rowDivisions.RemoveAt(i);
                            i--;
                        }
                    }
                }
                for (int i = 0; i < matches.Count; i++)
                {
                    var circ = matches.Keys[i];
                    var divs = matches.Values[i];
                    // Matches store the line positions they were assigned to, so a removed line
                    // shows up as a missing key.
                    if (!colDivisions.ContainsKey(divs.x) || !rowDivisions.ContainsKey(divs.y))
                    {
                        if (circ.dex < highConfidence)
                        {
                            matches.RemoveAt(i);
                            trimed++;
                            i--;
                        }
                    }
                }
            }
            while (trimed != 0);

            return (colDivisions.Keys.ToList(), rowDivisions.Keys.ToList(), matches.Keys.ToList());
        }


        /// <summary>
        /// Tries every offset from offsetMin to offsetMax in steps of step. Each time it shifts the
        /// expected positions, pairs them one-to-one with detected ones and scores the pairing. It
        /// returns the offset with the best balance of pair count and mean squared residual. Both
        /// input lists are sorted in place. When no offset gets more than two pairs, it returns 0
        /// with matchNumber 0 and avgLostSq at positive infinity.
        /// </summary>
        public static int FindOffset(List<float> detectedPositions, List<double> expectedPositions, int offsetMin, int offsetMax,out int matchNumber,out double avgLostSq, int step=1,int allowedMaximumGap=20)
        {
            var leastAvgLossSq = double.PositiveInfinity;
            var longestMatch = 0;
            var longestOffset = 0;
            detectedPositions.Sort();
            expectedPositions.Sort();
            for(int offset = offsetMin;offset <= offsetMax; offset += step)
            {
                var expAddOffset = new List<(double pos, bool isDetected, int index)>();
                expAddOffset.AddRange(detectedPositions.Select((s, ind) => ((double)s, true, ind)));
                expAddOffset.AddRange(expectedPositions.Select((s, ind) => ((double)s + offset, false, ind)));
                // After merging by position, candidate pairs are neighbouring detected/expected
                // couples. Pairs are accepted greedily from the smallest gap up, skipping
                // positions already used, and a gap above allowedMaximumGap ends the pairing.
                expAddOffset.Sort((x, y) => x.pos.CompareTo(y.pos));
                List<(double distance, int detected,int expected)> distance = new ();
                for (int i = 0; i < expAddOffset.Count - 1; i++)
                {
                    if (expAddOffset[i].isDetected != expAddOffset[i + 1].isDetected)
                    {
                        distance.Add((expAddOffset[i + 1].pos - expAddOffset[i].pos, expAddOffset[i].isDetected? expAddOffset[i].index: expAddOffset[i + 1].index, expAddOffset[i].isDetected ? expAddOffset[i + 1].index : expAddOffset[i].index));
                    }
                }
                distance.Sort((x, y) => x.distance.CompareTo(y.distance));
                var detectedMatch = Enumerable.Repeat(-1, detectedPositions.Count).ToArray();
                var expectedMatch = Enumerable.Repeat(-1, expectedPositions.Count).ToArray();
                for (int i=0;i<distance.Count; i++)
                {
                    if(distance[i].distance > allowedMaximumGap)
                    {
                        break;
                    }
                    if(detectedMatch[distance[i].detected]<0 && expectedMatch[distance[i].expected] <0)
                    {
                        detectedMatch[distance[i].detected] = distance[i].expected;
                        expectedMatch[distance[i].expected] = distance[i].detected;
                    }
                }
                int matchNb = 0;
                double avgLeastSquare = 0;
                for (int i = 0; i < expectedMatch.Length; i++)
                {
                    if (expectedMatch[i] >= 0)
                    {
                        matchNb++;
                        var delta = detectedPositions[expectedMatch[i]] - expectedPositions[i] - offset;
                        avgLeastSquare += delta * delta;
                    }
                }
                if (matchNb > 2)
                {
                    avgLeastSquare /= matchNb;
                    // Each extra pair relaxes the bar by a factor of 1.5. With a best of 4 pairs
                    // at 2.0, an offset with 5 pairs wins below 3.0, while one with 3 pairs wins
                    // only below about 1.33. The first offset with more than two pairs always
                    // beats the infinite starting value.
                    if(avgLeastSquare < leastAvgLossSq *Math.Pow(1.5,matchNb - longestMatch))
                    {
                        longestMatch = matchNb;
                        leastAvgLossSq = avgLeastSquare;
                        longestOffset = offset;
                    }
                }
            }
            matchNumber = longestMatch;
            avgLostSq = leastAvgLossSq;
            return longestOffset;
        }
    }
}
