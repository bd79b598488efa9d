/*
 * Loads an SPR scan recording on a background task, keeping every frame as encoded JPEG bytes and
 * reducing each frame to the mean brightness of its central ninth, scaled so that the brightest
 * frame is 1. When that curve is ready, the task finds the working position and raises DataReady.
 * The axis properties and ExtractData wait on that task before they read the curve. ExtractData
 * averages per-spot pixel sets in every frame into two curves per spot, resamples them onto an
 * evenly spaced angle grid and stores them in Data. Compute_dI and FitData read Data, and FitData
 * copies valid curves into the CurveResolver, recording each spot's row in DataMapper for the
 * SampleSpot indexer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearRegression;
using OpenCvSharp;
using WeltaDor.SprModeling;
using TorchSharp;
using Size = System.Drawing.Size;
using Scalar = OpenCvSharp.Scalar;

namespace WeltaDor.SprModeling
{
    /// <summary>
    ///     Represent a video from SPRScan, with a corrsponding Loading video and a light curve data
    /// </summary>
    public class SPRScanVideo
    {
        /// <summary>
        /// Chooses the loader by file extension: ".mov" is read as a video, while ".zip" and
        /// ".sprscan" are read as archives of numbered JPEG frames. For any other extension no task
        /// is started and initImageRetrivalTask stays null. The constructor returns at once, and
        /// the work runs on the thread pool.
        /// </summary>
        public SPRScanVideo(string url)
        {
            correspondingFile = new FileInfo(url);
            if (correspondingFile.Extension == ".mov")
            { 
                initImageRetrivalTask = Task.Run(() =>
                {
                    // CaptureURL is the full path of correspondingFile, so this opens the same
                    // file the constructor was given.
                    using (var vid = new VideoCapture(CaptureURL))
                    using (var mat = new Mat())
                    {
                        NFrame = vid.FrameCount;
                        var buffer = new double[NFrame];
                        // The mask is black except for a filled white rectangle that starts at a
                        // third of the width and height and is a third of each in size. For a
                        // 640×480 frame the rectangle starts at (213,160) and is 213×160, so only
                        // the central ninth of the frame counts toward the mean.
                        using (var roiMask = new Mat(vid.FrameHeight, vid.FrameWidth, MatType.CV_8UC1, Scalar.Black))
                        {
                            roiMask.Rectangle(new OpenCvSharp.Rect(vid.FrameWidth / 3, vid.FrameHeight / 3,
                                vid.FrameWidth / 3, vid.FrameHeight / 3), Scalar.White, -1);
                            var index = 0;
                            while (vid.Read(mat))
                            {
                                buffer[index++] = mat.Mean(roiMask).ToDouble();
                                // Frames are stored re-encoded as JPEG so that all loaders fill
                                // imgBuffer with the same kind of data, which later code decodes
                                // again.
                                var imgData = mat.ImEncode(".jpg");
                                // The frame indexer polls imgBuffer under this same lock while
                                // frames are still arriving.
                                lock (imgBuffer)
                                {
                                    imgBuffer.Add(imgData);
                                }
                            }

                            // Dividing by the largest frame mean scales the curve so that its peak
                            // is exactly 1. FindWorkingPosition and the 0.8 threshold in
                            // Compute_dI rely on this scale.
                            var maxVal = buffer.Max();
                            for (var i = 0; i < buffer.Length; i++)
                            {
                                buffer[i] /= maxVal;
                            }

                            DataAveraged = buffer;
                            // DataAveraged must be assigned before this call and before dataReady
                            // is raised, because both read it. Subscribers added after this point
                            // get the curve from the event's add accessor instead.
                            FindWorkingPosition();
                            dataReady?.Invoke(DataAveraged);
                        }
                    }
                });
            }
            else if (correspondingFile.Extension == ".zip" || correspondingFile.Extension == ".sprscan")
            {
                initImageRetrivalTask = Task.Run(() =>
                {
                    using (var zipFile = new FileStream(correspondingFile.FullName, FileMode.Open, FileAccess.Read,
                               FileShare.Read))
                    using (var archive = new System.IO.Compression.ZipArchive(zipFile,
                               System.IO.Compression.ZipArchiveMode.Read, false, Encoding.UTF8))
                    {
                        // Every archive entry is counted as a frame, and frames are looked up by
                        // their zero-padded index.
                        NFrame = archive.Entries.Count;
                        var buffer = new double[NFrame];
                        Mat roiMask = null;
                        try
                        {
                            for (var i = 0; i < NFrame; i++)
                            {
                                // Entries are named by a three-digit index, so frame 7 is
                                // "007.jpg".
                                var e = archive.GetEntry($"{i:D3}.jpg");
                                using (var s = e.Open())
                                {
                                    var imgData = new byte[e.Length];
                                    var read = 0;
                                    int remaining = imgData.Length;
                                    // Stream.Read may return fewer bytes than requested, so the
                                    // loop keeps reading until the whole entry is in the buffer.
                                    while (remaining != 0)
                                    {
                                        var r = s.Read(imgData, read, remaining);
                                        read += r;
                                        remaining -= r;
                                    }

                                    imgBuffer.Add(imgData);
                                    using (var mat = Cv2.ImDecode(imgData, ImreadModes.Grayscale))
                                    {
                                        // The mask is built from the first decoded frame and
                                        // reused for every later frame, so all frames are assumed
                                        // to share that size.
                                        if (roiMask == null)
                                        {
                                            roiMask = new Mat(mat.Height, mat.Width, MatType.CV_8UC1, Scalar.Black);
                                            roiMask.Rectangle(new OpenCvSharp.Rect(mat.Width / 3, mat.Height / 3,
                                                mat.Width / 3, mat.Height / 3), Scalar.White, -1);
                                        }

                                        buffer[i] = mat.Mean(roiMask).ToDouble();
                                    }
                                }
                            }

                            var maxVal = buffer.Max();
                            for (var i = 0; i < buffer.Length; i++)
                            {
                                buffer[i] /= maxVal;
                            }
                        }
                        finally
                        {
                            // The mask is created lazily inside the loop, so it is released in
                            // finally whether the loop completes or throws.
                            roiMask?.Dispose();
                        }

                        DataAveraged = buffer;
                        FindWorkingPosition();
                        dataReady?.Invoke(DataAveraged);
                    }
                });
            }
        }


        /// <summary>
        /// Builds a recording from frames that are already encoded in memory. The list is used as
        /// given, not copied, and only the brightness curve, working position and DataReady event
        /// are computed in the background. videoUrl only supplies the Name and CaptureURL values.
        /// </summary>
        public SPRScanVideo(List<byte[]> buf, string videoUrl)
        {
            correspondingFile = new FileInfo(videoUrl);
            NFrame = buf.Count;
            imgBuffer = buf;
            initImageRetrivalTask = Task.Run(() =>
            {
                var buffer = new double[imgBuffer.Count];
                Mat roiMask = null;
                try
                {
                    for (var i = 0; i < imgBuffer.Count; i++)
                    {
                        using (var mat = Cv2.ImDecode(imgBuffer[i], ImreadModes.Grayscale))
                        {
                            if (roiMask == null)
                            {
                                roiMask = new Mat(mat.Height, mat.Width, MatType.CV_8UC1, Scalar.Black);
                                roiMask.Rectangle(new OpenCvSharp.Rect(mat.Width / 3, mat.Height / 3, mat.Width / 3,
                                    mat.Height / 3), Scalar.White, -1);
                            }

                            buffer[i] = mat.Mean(roiMask).ToDouble();
                        }
                    }

                    var maxVal = buffer.Max();
                    for (var i = 0; i < buffer.Length; i++)
                    {
                        buffer[i] /= maxVal;
                    }
                }
                finally
                {
                    roiMask?.Dispose();
                }

                DataAveraged = buffer;
                FindWorkingPosition();
                dataReady?.Invoke(DataAveraged);
            });
        }


        public OpenCvSharp.Rect2d ROI { get; set; } = new Rect2d(0.25, 0.25, 0.5, 0.5);

        private double[] xsPos;

        private double[] xs;

        private double[] xsDegree;

        /// <summary>
        ///     Normalized and averaged light intensity data.
        /// </summary>
        public double[] DataAveraged { get; private set; }

        /// <summary>
        /// Returns the lowest point of DataAveraged as a (value, position) pair in frame-index
        /// units, refined to a fractional position by fitting a parabola around the lowest sample.
        /// Before any data has loaded, it returns (0, 0).
        /// </summary>
        public (double, double) ComputeMinArgMin()
        {
            if (DataAveraged == null)
            {
                return (0, 0);
            }

            var min = Double.MaxValue;
            var argmin = -1;
            for (var i = 0; i < DataAveraged.Length; i++)
            {
                if (DataAveraged[i] < min)
                {
                    min = DataAveraged[i];
                    argmin = i;
                }
            }


            /*
             * Now what I would like to do is to fit it to a convex curve up surface parabola, and obtain a continuous value for the min
             */
            if ((argmin == 0) || (argmin == DataAveraged.Length))
            {
                return (min, argmin);
            }

            try
            {
                // The window covers up to five samples on each side of the minimum. With argmin 20
                // it spans indices 15 to 25, which is 11 rows, and near the start it is cut off at
                // index 0.
                var firstindex = Math.Max(0, argmin - 5);
                var lastIndex = Math.Min(argmin + 6, DataAveraged.Length);
                var A = new double[lastIndex - firstindex, 3];
                var b = new double[lastIndex - firstindex];
                for (var i = firstindex; i < lastIndex; i++)
                {
                    // Each row is [i², i, 1], so the least-squares solution gives the coefficients
                    // a, b and c of a·i² + b·i + c.
                    A[i - firstindex, 0] = i * i;
                    A[i - firstindex, 1] = i;
                    A[i - firstindex, 2] = 1;
                    b[i - firstindex] = DataAveraged[i];
                }

                var mA = DenseMatrix.OfArray(A);
                DenseVector vb = DenseVector.OfArray(b);

                // Solving through the SVD gives the least-squares fit for this system with more
                // rows than unknowns.
                var svd = mA.Svd();
                var arrResult = svd.Solve(vb);

                // The vertex of the parabola lies at -b/(2a).
                var xVal = -arrResult[1] / (2 * arrResult[0]);

                // The refined position is used only if it lies within one frame of the sampled
                // minimum. Otherwise, such as for a flat or downward-opening fit, the raw sample
                // is returned.
                if (xVal > argmin - 1 && xVal < argmin + 1)
                {
                    return (xVal * xVal * arrResult[0] + xVal * arrResult[1] + arrResult[2], xVal);
                }

                return (min, argmin);
            }
            catch
            {
                return (min, argmin);
            }
        }

        /// <summary>
        ///     The position for x-axis
        /// </summary>
        public double[] XsPos
        {
            get
            {
                // The array is computed once and cached. If the curve has not been computed yet,
                // the getter blocks until the loader task finishes, and each frame index maps to
                // index × 0.1.
                if (xsPos == null)
                {
                    if (DataAveraged == null)
                    {
                        initImageRetrivalTask.Wait();
                    }

                    xsPos = Enumerable.Range(0, DataAveraged.Length).Select(s => s * 0.1).ToArray();
                }

                return xsPos;
            }
        }


        /// <summary>
        ///     position x axis, the angle of the prism in radian
        /// </summary>
        public double[] Xs
        {
            get
            {
                if (xs == null)
                {
                    if (DataAveraged == null)
                    {
                        initImageRetrivalTask.Wait();
                    }

                    // Each frame position, index × 0.1, is passed through
                    // ArmPositionToLightAngle.PositionTransform and cached.
                    xs = Enumerable.Range(0, DataAveraged.Length).Select(s => ArmPositionToLightAngle.PositionTransform(s * 0.1)).ToArray();
                }

                return xs;
            }
        }


        /// <summary>
        ///     position x axis, the angle of the prism in degree
        /// </summary>
        public double[] XsDegree
        {
            get
            {
                if (xsDegree == null)
                {
                    // Converts each Xs value from radians to degrees, using 180·x/π. It reads Xs,
                    // so it also waits for the loader on first use.
                    xsDegree = Xs.Select(s => 180 * s / Math.PI).ToArray();
                }

                return xsDegree;
            }
        }

        /// <summary>
        /// A handler added after the curve is already computed is called immediately with it, so
        /// late subscribers still receive the data once.
        /// </summary>
        public event Action<double[]> DataReady
        {
            add
            {
                if (DataAveraged != null)
                {
                    value(DataAveraged);
                }

                dataReady += value;
            }
            remove => dataReady -= value;
        }

        public string Name => correspondingFile.Name;
        public string CaptureURL => correspondingFile.FullName;

        /// <summary>
        /// Scans from the last frame backwards while keeping the minimum seen so far in that tail.
        /// It stops at the first frame brighter than the level 80% of the way down from 1 to that
        /// minimum. For example, a tail minimum of 0.3 gives a target of 1 − 0.7 × 0.8 = 0.44, and
        /// a value of 0.5 at frame 120 gives WorkingPosition 12.0. If no frame qualifies,
        /// WorkingPosition stays NaN.
        /// </summary>
        private void FindWorkingPosition()
        {
            var minValue = Double.MaxValue;
            for (var i = DataAveraged.Length - 1; i >= 0; i--)
            {
                minValue = Math.Min(DataAveraged[i], minValue);
                var targetIntensity = 1 - (1 - minValue) * 0.8;
                if (DataAveraged[i] > targetIntensity)
                {
                    WorkingPosition = i * 0.1;
                    return;
                }
            }
        }

        /// <summary>
        /// Set by the constructors: the video's frame count, the archive's entry count, or the size
        /// of the given list.
        /// </summary>
        public int NFrame { get; private set; }

        /// <summary>
        /// Backing delegate for DataReady, raised by the loader task once it has computed the
        /// curve.
        /// </summary>
        private Action<double[]> dataReady;


        /// <summary>
        ///     Original SPR Curves
        /// </summary>
        public double[,,][] Data { get; private set; } = new double[0, 0, 0][];


        /// <summary>
        ///     The working position in the SPR scan video.
        /// </summary>
        public double WorkingPosition { get; private set; } = double.NaN;

        /// <summary>
        /// Source file. It supplies Name and CaptureURL and picks the loader in the first
        /// constructor.
        /// </summary>
        private FileInfo correspondingFile;

        /// <summary>
        /// Encoded JPEG bytes of every frame in order. The list is filled by the loader task and
        /// read by ExtractData and the frame indexer.
        /// </summary>
        private List<byte[]> imgBuffer = new List<byte[]>();

        /// <summary>
        ///     Number of rows in SPR scanning regions
        /// </summary>
        public int NRow { get; set; } = -1;

        /// <summary>
        ///     Number of columns in SPR scanning regions
        /// </summary>
        public int NCol { get; set; } = -1;

        /// <summary>
        /// Background load started by a constructor. Readers that need DataAveraged or the frames
        /// wait on it.
        /// </summary>
        private Task initImageRetrivalTask;

        /// <summary>
        ///     All Sample Spots
        /// </summary>
        public IEnumerable<SampleSpot> SampleSpots { get; set; }


        private double[,,] FittingData = new double[0, 0, 0];

        public CurveResolver Resolver { get; set; } = new CurveResolver();

        /// <summary>
        /// Data starts as an empty 0×0×0 array, so this is false until ExtractData stores a result.
        /// </summary>
        public bool IsDataExtracted => Data.Length > 0;

        /// <summary>
        ///     Extracting light intesity from images. There should be NRow*NCol*2 curves.
        /// </summary>
        public unsafe bool ExtractData(CancellationToken cancellationToken, Action<double> progressCallBack = null)
        {
            // Blocks until every frame is in imgBuffer.
            initImageRetrivalTask.Wait();
            try
            {
                var count = imgBuffer.Count;
                var sampleSpotsCount = SampleSpots.Count();
                if (sampleSpotsCount == 0)
                {
                    return false;
                }

                // The grid size comes from the largest row and column among the spots, plus one.
                // Grid cells that have no spot still get curves.
                NRow = SampleSpots.Select(s => s.Row).Max() + 1;
                NCol = SampleSpots.Select(s => s.Col).Max() + 1;
                Size size = default;
                using (var mat = Cv2.ImDecode(imgBuffer[0], ImreadModes.Grayscale))
                {
                    size = new Size(mat.Width, mat.Height);
                }

                // For each grid cell, ptIds and ptSubIds hold lists of byte offsets into a
                // grayscale frame of this size. Each list ends at the first value that is zero or
                // below.
                var (ptIds, ptSubIds) = CPUBasedProcessor.GeneratePtIDs(SampleSpots, size, NRow, NCol);
                var result = new double[NRow, NCol, 2][];
                // Holds two slots per cell, one for the main pixel set and one for the sub set.
                // Each slot keeps that set's value from the first frame.
                var normalizingFactor = new double[NRow * NCol * 2];

                for (var i = 0; i < count; i++)
                {
                    if (progressCallBack != null)
                    {
                        progressCallBack((double)i / count);
                    }

                    using (var mat = Cv2.ImDecode(imgBuffer[i], ImreadModes.Grayscale))
                    {
                        // Frames are decoded as single-channel 8-bit images, so every offset in
                        // ptIds indexes one pixel byte directly.
                        var data = (byte*)mat.DataStart.ToPointer();
                        for (var r = 0; r < ptIds.GetLength(0); r++)
                        {
                            for (var c = 0; c < ptIds.GetLength(1); c++)
                            {
                                if (result[r, c, 0] == null)
                                {
                                    result[r, c, 0] = new double[count];
                                    result[r, c, 1] = new double[count];
                                }

                                double buffer1 = 0;
                                var counter = 0;
                                while (true)
                                {
                                    var p = ptIds[r, c, counter++];
                                    if (p <= 0)
                                    {
                                        break;
                                    }

                                    buffer1 += data[p];
                                }

                                buffer1 /= counter;

                                // Cell (r, c) uses slots 2·(c + NCol·r) and the slot after it.
                                // With NCol 4, cell (1, 2) uses slots 12 and 13.
                                var noFactorIndex = (c + NCol * r) * 2;
                                // The first frame's value becomes the divisor for this curve, so
                                // both curves of every cell start at 1.
                                if (i == 0)
                                {
                                    normalizingFactor[noFactorIndex] = buffer1;
                                }

                                result[r, c, 0][i] = buffer1 / normalizingFactor[noFactorIndex];


                                buffer1 = 0;
                                counter = 0;
                                while (true)
                                {
                                    var p = ptSubIds[r, c, counter++];
                                    if (p <= 0)
                                    {
                                        break;
                                    }

                                    buffer1 += data[p];
                                }

                                buffer1 /= counter;

                                noFactorIndex++;
                                if (i == 0)
                                {
                                    normalizingFactor[noFactorIndex] = buffer1;
                                }

                                result[r, c, 1][i] = buffer1 / normalizingFactor[noFactorIndex];
                            }
                        }
                    }
                }

                // Gives the film angle for each frame position, index / 10. The curves are then
                // resampled onto an evenly spaced grid that runs from the first angle in steps of
                // (last − first) / count.
                var positions = Enumerable.Range(0, count).Select(s => ArmPositionToLightAngle.PositionTransformFilmAngle(s / 10.0, 0))
                    .ToArray();
                var firstValue = positions.First();
                var increment = (positions.Last() - positions.First()) / positions.Length;


                for (var i = 0; i < result.GetLength(0); i++)
                {
                    for (var j = 0; j < result.GetLength(1); j++)
                    {
                        for (var k = 0; k < result.GetLength(2); k++)
                        {
                            var curve = result[i, j, k];
                            var newBuffer = new double[curve.Length];

                            if (curve != null)
                            {
                                // The end points are copied unchanged. Every interior point is
                                // estimated from a straight line fitted to nearby samples.
                                newBuffer[0] = curve[0];
                                newBuffer[curve.Length - 1] = curve[curve.Length - 1];
                                var indexStart = 1;
                                for (var l = 1; l < curve.Length - 1; l++)
                                {
                                    var targetAngle = l * increment + firstValue;
                                    // Because the target angle grows with l, the search moves
                                    // forward from the last match. It stops at the first m whose
                                    // range between the midpoints on either side of positions[m+1]
                                    // contains the target. If no m matches, the previous
                                    // indexStart is kept.
                                    for (var m = indexStart; m < curve.Length - 1; m++)
                                    {
                                        if (targetAngle < (positions[m] + positions[m + 1]) / 2 ||
                                            targetAngle > (positions[m + 2] + positions[m + 1]) / 2)
                                        {
                                            continue;
                                        }

                                        indexStart = m;
                                        break;
                                    }

                                    // Collects up to seven samples, indexStart and up to three on
                                    // each side, dropping any that fall outside the array. At
                                    // indexStart 1, for example, it uses indices 0 to 4.
                                    var nearbySamples = new List<(double, double)>(10)
                                    {
                                        (positions[indexStart], curve[indexStart])
                                    };
                                    for (var kbuff = 1; kbuff < 4; kbuff++)
                                    {
                                        if (kbuff + indexStart < curve.Length)
                                        {
                                            nearbySamples.Add((positions[kbuff + indexStart], curve[kbuff + indexStart]));
                                        }
                                        if (indexStart - kbuff >= 0)
                                        {
                                            nearbySamples.Add((positions[indexStart - kbuff], curve[indexStart - kbuff]));
                                        }
                                    }

                                    // SimpleRegression.Fit returns an (intercept, slope) pair, and
                                    // the line is evaluated at the target angle.
                                    var line = SimpleRegression.Fit(nearbySamples);

                                    newBuffer[l] = line.Item1 + line.Item2 *  targetAngle;
                                }

                                result[i, j, k] = newBuffer;
                            }
                        }
                    }
                }

                Data = result;

                // Cancellation is observed only here, after Data has been set. The exception this
                // throws is caught below, and ExtractData reports false.
                cancellationToken.ThrowIfCancellationRequested();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }


        /// <summary>
        /// Maps a spot's grid cell to its row in Resolver.Data. A value of -1 marks a spot with no
        /// row. Only slot 0 of the third dimension is filled.
        /// </summary>
        public int[,,] DataMapper { get; set; }

        public bool FitData(CancellationToken cancellation, bool optimizeThickness = true, Action<int, torch.Tensor, IReadOnlyList<double>> callBack = null)
        {

            // Every cell starts at -1, so spots that are not marked valid have no fitted result in
            // the SampleSpot indexer.
            DataMapper = new int[Data.GetLength(0), Data.GetLength(1), Data.GetLength(2)];
            for (var i = 0; i < Data.GetLength(0); i++)
            {
                for (var j = 0; j < Data.GetLength(1); j++)
                {
                    for (var k = 0; k < Data.GetLength(2); k++)
                    {
                        DataMapper[i, j, k] = -1;
                    }
                }
            }

            var numberOfData = SampleSpots.Where(s => s.UserMarkValid).Count();
            // Each valid spot gets one row of 250 samples, the first 250 samples of its main
            // curve.
            Resolver.Data = new double[numberOfData, 1, 250];

            var index = 0;
            foreach (var s in SampleSpots)
            {
                if (!s.UserMarkValid)
                {
                    continue;
                }
                // Rows are handed out in the order SampleSpots enumerates, skipping spots that are
                // not marked valid.
                var mappedIndex = index++;
                DataMapper[s.Row, s.Col, 0] = mappedIndex;
                var dt = Data[s.Row, s.Col, 0];
                for (int i = 0; i < 250; i++)
                {
                    Resolver.Data[mappedIndex, 0, i] = dt[i];
                }
            }
            // The resolver fits the rows uploaded above. This method always returns true once the
            // call returns.
            Resolver.FitSPRScanCurve(cancellation, callBack, null, false, true, true, false, false);

            return true;
        }

        public IEnumerable<double> Min_dI_Enumerable
        {
            get
            {
                // Yields every Min_dI value in row-major order, lazily. When Min_dI is null it
                // yields nothing.
                if (Min_dI != null)
                {
                    var array = Min_dI;
                    var upperBound = array.GetUpperBound(0);
                    var upperBound2 = array.GetUpperBound(1);
                    var lowerBound = array.GetLowerBound(0);
                    while (lowerBound <= upperBound)
                    {
                        var lowerBound2 = array.GetLowerBound(1);
                        while (lowerBound2 <= upperBound2)
                        {
                            yield return array[lowerBound, lowerBound2];
                            ++lowerBound2;
                        }

                        ++lowerBound;
                    }
                }
            }
        }

        public double[,] Min_dI { get; private set; }

        public void Compute_dI()
        {
            // Without spots or extracted curves, Min_dI keeps its previous value, which may be
            // null.
            if (SampleSpots == null || Data.Length == 0)
            {
                return;
            }

            Min_dI = new double[NRow, NCol];
            foreach (var s in SampleSpots)
            {
                var buffer = Data[s.Row, s.Col, 0];
                // Finds the first step where the main curve drops from above 0.8 to below 0.8 and
                // stores the change across that step, from four samples before it to five after.
                // For a crossing at i = 50, that is buffer[55] − buffer[46]. Spots that never
                // cross keep 0.
                for (var i = 0; i < buffer.Length - 1; i++)
                {
                    if (!(buffer[i] > 0.8) || !(buffer[i + 1] < 0.8))
                    {
                        continue;
                    }

                    Min_dI[s.Row, s.Col] = buffer[i + 5] - buffer[i - 4];
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the spot's main curve, its sub curve, its fitted curve and its Resolver.RIs
        /// entry. The last two are default and NaN when the spot has no row in DataMapper or the
        /// resolver has no results.
        /// </summary>
        public (double[], double[], double[], double) this[SampleSpot sp] => (
            Data[sp.Row, sp.Col, 0], Data[sp.Row, sp.Col, 1],
            DataMapper == null || DataMapper[sp.Row, sp.Col, 0] < 0 || Resolver.DataFitted == null ||
            Resolver.RIs == null
                ? default
                : Enumerable.Range(0, Resolver.DataFitted.GetLength(2)).Select(s => Resolver.DataFitted[DataMapper[sp.Row, sp.Col, 0], 0, s]).ToArray(),
            DataMapper == null || DataMapper[sp.Row, sp.Col, 0] < 0 || Resolver.DataFitted == null ||
            Resolver.RIs == null
                ? double.NaN
                : Resolver.RIs[DataMapper[sp.Row, sp.Col, 0]]);

        public OpenCvSharp.Mat this[int frameIndex]
        {
            get
            {
                // Only frames 0 to 249 are accepted.
                if (frameIndex >= 250 || frameIndex < 0)
                {
                    throw new ArgumentException("index out of range");
                }

                // Polls every 200 ms until the loader has stored the requested frame, and throws
                // once a finished or failed loader has not stored it. Each call returns a newly
                // decoded color Mat, which the caller must dispose.
                while (true)
                {
                    // Read first, so frames stored just before the loader ended are still seen.
                    var loaderEnded = initImageRetrivalTask == null || initImageRetrivalTask.IsCompleted;
                    lock (imgBuffer)
                    {
                        if (imgBuffer.Count > frameIndex)
                        {
                            return OpenCvSharp.Cv2.ImDecode(imgBuffer[frameIndex], OpenCvSharp.ImreadModes.Color);
                        }
                    }

                    if (loaderEnded)
                    {
                        throw new ArgumentException("index out of range");
                    }

                    Task.Delay(200).Wait();
                }
            }
        }
    }
}
