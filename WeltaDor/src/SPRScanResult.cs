/*
 * Fits a polynomial of normalised intensity against a fit variable for every pixel of a scan,
 * stores one coefficient matrix per power, and derives all other results lazily from those
 * matrices. Either constructor fills CoefMats and CompressionRatioReference. The first read of
 * Thickness, AngleThickness or MinReflect runs ArgMinArray, and MeanAngle, the skew values and
 * Render build on its minimum maps. The indexers evaluate all pixels at one point or average the
 * coefficients over a region, and Save and the loading constructor share one binary layout.
 */
using OpenCvSharp;
using WeltaDor.SprModeling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WeltaDor
{
    public class SPRScanResult: ISPRScanResult
    {
        /// <summary>
        /// Index of the last reference entry bounding the minimum search, so
        /// CompressionRatioReference needs at least 251 entries.
        /// </summary>
        private const int ScanEndPos = 250;

        private Mat thickness;
        /// <summary>
        /// NaN means not yet computed; a computation that itself yields NaN is repeated on every
        /// later read.
        /// </summary>
        private double skew = double.NaN;
        private double skewStdev = double.NaN;
        private double meanAngle = double.NaN;
        private double stdevAngle = double.NaN;
        private Mat minAvgSkew;

        private Mat angleThickness;
        /// <summary>
        /// Lowest fitted value per pixel, starting at 1; lower means a deeper dip relative to that
        /// pixel's brightest sample.
        /// </summary>
        private Mat minReflect;
        private Mat sqrtMinReflect;

        /// <summary>
        /// CoefMats[i] holds each pixel's coefficient of x^i as continuous CV_64FC1 data, read
        /// through raw pointers.
        /// </summary>
        private Mat[] CoefMats;
        private IReadOnlyList<double> CompressionRatioReference;

        /// <summary>
        /// 次数 + 1 coefficient matrices exist, one per power from 0 to 次数.
        /// </summary>
        private byte 次数;

        /// <summary>
        /// Returns a caller-owned 3-channel 8-bit image whose channels are an inverted angle map, a
        /// depth map and an angle map, in that order, with both angle channels weighted by depth.
        /// dynamicRange is the span in degrees, centred on MeanAngle, that is stretched over 0 to
        /// 255.
        /// </summary>
        public Mat Render(double dynamicRange = 0.5)
        {
            using (Mat gray = new Mat())
            {
                // gray = 255 - 255·sqrt(minReflect), saturated: a minimum of 0.25 gives 128, and a
                // minimum of 1 gives 0.
                SqrtMinReflect.ConvertTo(gray, MatType.CV_8UC1, -255, 255);
                using (Mat colormapInput = new Mat())
                {
                    // With MeanAngle 45 and range 0.5, 44.75 maps to 0, 44.875 to 64 and 45.25 to
                    // 255; values outside that span are clipped.
                    AngleThickness.ConvertTo(colormapInput, MatType.CV_8UC1, 255 / dynamicRange, (MeanAngle - dynamicRange / 2) * -255 / dynamicRange);
                    using (Mat value = new Mat())
                    {
                        colormapInput.ConvertTo(value, MatType.CV_8UC1, -1, 255);
                        // Weighting by gray makes pixels without a dip (gray 0) black in all
                        // channels.
                        Cv2.Multiply(value, gray, value, 0.003921568627450980392156862745098);
                        Cv2.Multiply(colormapInput, gray, colormapInput, 0.003921568627450980392156862745098);
                        Mat result = new Mat();
                        Cv2.Merge(new[] { value, gray, colormapInput }, result);
                        return result;
                    }
                }
            }
        }

        public Mat Thickness
        {
            get
            {
                // One ArgMinArray pass fills thickness, angleThickness and minReflect together, so
                // reading any of them triggers it.
                if (thickness == null) ArgMinArray();
                return thickness;
            }
        }

        /// <summary>
        /// Walks from MeanAngle down about two degrees in 0.1-degree steps, evaluating all pixels
        /// at each step. Per pixel it keeps the smallest difference between one step and the next
        /// lower one. The mean and population standard deviation of that map, and the map itself,
        /// are stored multiplied by 100.
        /// </summary>
        private void computeSkew()
        {
            using (Mat minDelta = new Mat())
            {
                Mat lastIter = new Mat();
                for (double i = MeanAngle; i > MeanAngle - 2; i -= 0.1)
                {
                    // Each evaluation is a new Mat, disposed once the following difference has
                    // been taken.
                    Mat thisIter = this[i, SPRIndexingType.DegreeAngle];
                    if (lastIter.Empty())
                    {
                        lastIter.Dispose();
                        lastIter = thisIter;
                        continue;
                    }
                    using (Mat delt = new Mat())
                    {
                        // Higher-angle value minus the value 0.1 degree lower.
                        Cv2.Subtract(lastIter, thisIter, delt);
                        // The first difference seeds the running minimum.
                        if (minDelta.Empty()) delt.CopyTo(minDelta);
                        else Cv2.Min(delt, minDelta, minDelta);
                    }
                    lastIter.Dispose();
                    lastIter = thisIter;
                }
                lastIter.Dispose();
                using (Mat avgMat = new Mat())
                using (Mat stdevMat = new Mat())
                {
                    minDelta.MeanStdDev(avgMat, stdevMat);
                    avgMat.GetArray(out double[] avg);
                    stdevMat.GetArray(out double[] stdev);
                    skew = avg[0] * 100;
                    skewStdev = stdev[0] * 100;
                    minAvgSkew = minDelta * 100;
                }
            }
        }

        public double SkewAvg
        {
            get
            {
                if (double.IsNaN(skew))
                    computeSkew();
                return skew;
            }
        }

        public double SkewStdev
        {
            get
            {
                if (double.IsNaN(skewStdev))
                    computeSkew();
                return skewStdev;
            }
        }

        public Mat MinAvgSkew
        {
            get
            {
                if (minAvgSkew == null)
                    computeSkew();
                return minAvgSkew;
            }
        }

        /// <summary>
        /// Weights each pixel by 1 - sqrt(minReflect), so deeper dips count more, and skips NaN
        /// depths and angles outside the open interval 40 to 50. Example: angles 44 and 46 with
        /// sqrt depths 0.5 and 0 give weights 0.5 and 1, a mean of 45.33 and a standard deviation
        /// of 0.94. If no pixel qualifies, both results are NaN.
        /// </summary>
        private void ComputeMeanStdev()
        {
            double weightSum = 0;
            double meanAngle = 0;
            double meanAngleSQR = 0;
            SqrtMinReflect.GetArray(out double[] reflectArray);
            AngleThickness.GetArray(out double[] angleArray);
            for (int i = 0; i < reflectArray.Length; i++)
            {
                if (double.IsNaN(reflectArray[i])) continue;
                if (double.IsNaN(angleArray[i]) || angleArray[i] >= 50 || angleArray[i] <= 40)
                    continue;
                var weight = 1 - reflectArray[i];
                weightSum += weight;
                meanAngle += angleArray[i] * weight;
                meanAngleSQR += angleArray[i] * angleArray[i] * weight;
                if (double.IsNaN(meanAngle) && System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
            meanAngle /= weightSum;
            meanAngleSQR /= weightSum;
            this.meanAngle = meanAngle;
            this.stdevAngle = Math.Sqrt(meanAngleSQR - meanAngle * meanAngle);
        }

        public double MeanAngle
        {
            get
            {
                if (double.IsNaN(meanAngle)) ComputeMeanStdev();
                return meanAngle;
            }
        }

        public double StdevAngle
        {
            get
            {
                if (double.IsNaN(stdevAngle)) ComputeMeanStdev();
                return stdevAngle;
            }
        }

        public Mat AngleThickness
        {
            get
            {
                if (thickness == null) ArgMinArray();
                return angleThickness;
            }
        }

        public Mat MinReflect
        {
            get
            {
                if (minReflect == null) ArgMinArray();
                return minReflect;
            }
        }

        public Mat SqrtMinReflect
        {
            get
            {
                if (sqrtMinReflect == null)
                    sqrtMinReflect = MinReflect.Sqrt();
                return sqrtMinReflect;
            }
        }

        /// <summary>
        /// For each pixel, takes the roots of the curve's derivative with Cv2.SolvePoly and
        /// evaluates the curve at each real root lying strictly between the values of reference
        /// entries 0 and ScanEndPos. The lowest value below 1 goes to minReflect, its position to
        /// thickness, and acos of that position in degrees to angleThickness, so 0.7071 gives
        /// about 45. Pixels run in parallel, and each writes only its own index.
        /// </summary>
        private unsafe void ArgMinArray()
        {
            double xMin = Math.Min(CompressionRatioReference[0], CompressionRatioReference[ScanEndPos]);
            double xMax = Math.Max(CompressionRatioReference[0], CompressionRatioReference[ScanEndPos]);
            thickness = new Mat(CoefMats[0].Rows, CoefMats[0].Cols, MatType.CV_64FC1, new Scalar(double.NaN));
            double* thicknessPtr = (double*)thickness.DataStart;
            angleThickness = new Mat(CoefMats[0].Rows, CoefMats[0].Cols, MatType.CV_64FC1, new Scalar(double.NaN));
            double* angleThicknessPtr = (double*)angleThickness.DataStart;
            minReflect = new Mat(CoefMats[0].Rows, CoefMats[0].Cols, MatType.CV_64FC1);
            double* minReflectPtr = (double*)minReflect.DataStart;
            double*[] coefPtrs = new double*[CoefMats.Length];
            for (int i = 0; i < coefPtrs.Length; i++)
                coefPtrs[i] = (double*)CoefMats[i].DataStart;
            Parallel.For(0, CoefMats[0].Rows * CoefMats[0].Cols, (id) =>
            {
                double[] coef = new double[coefPtrs.Length];
                for (int i = 0; i < coefPtrs.Length; i++)
                    coef[i] = coefPtrs[i][id];
                using (Mat dataMat = new Mat(coefPtrs.Length - 1, 1, MatType.CV_64FC1))
                {
                    var dataPtr = (double*)dataMat.DataStart;
                    // Derivative coefficients: entry i-1 is i·coef[i], so [c0, c1, c2] gives [c1,
                    // 2·c2].
                    for (int i = 1; i < coef.Length; i++)
                        dataPtr[i - 1] = coef[i] * i;
                    using (Mat dstMat = new Mat())
                    {
                        Cv2.SolvePoly(dataMat, dstMat);
                        var dst = (double*)dstMat.DataStart;
                        minReflectPtr[id] = 1;
                        for (int i = 0; i < dstMat.Rows; i++)
                        {
                            // Roots come back as complex pairs; only real roots are taken.
                            double x = dst[i * 2];
                            if (dst[i * 2 + 1] == 0 && x > xMin && x < xMax)
                            {
                                double y = CVTools.多项式求值(coef, x);
                                if (y < minReflectPtr[id])
                                {
                                    minReflectPtr[id] = y;
                                    thicknessPtr[id] = x;
                                    angleThicknessPtr[id] = Math.Acos(x) * 180 / Math.PI;
                                }
                            }
                        }
                    }
                }
            });
        }

        public DateTime CreationTime { get; private set; }

        /// <summary>
        /// Fits each pixel separately with a least-squares polynomial of degree 次数 (at most 10)
        /// through its intensities in vals against angles. The coefficients are then divided by
        /// that pixel's largest intensity over all vals. vals must be same-sized continuous float
        /// images, one per angle.
        /// </summary>
        public unsafe SPRScanResult(IReadOnlyList<Mat> vals,
            IReadOnlyList<double> angles,
            IReadOnlyList<double> posToAngleRef,
            byte 次数 = 8)
        {
            if (次数 > 10)
                throw new ArgumentException("过高的拟合次数不被支持");
            this.CompressionRatioReference = posToAngleRef;
            this.次数 = 次数;
            CreationTime = DateTime.Now;
            Mat[] CoefMats = new Mat[次数 + 1];
            for (int i = 0; i < CoefMats.Length; i++)
                CoefMats[i] = new Mat(vals[0].Rows, vals[1].Cols, MatType.CV_64FC1);
            double*[] 系数数据指针 = new double*[次数 + 1];
            for (int i = 0; i < CoefMats.Length; i++) 系数数据指针[i] = (double*)CoefMats[i].DataStart;
            float*[] datStarts = new float*[vals.Count];
            for (int i = 0; i < datStarts.Length; i++) datStarts[i] = (float*)vals[i].DataStart;
            // Row i is [1, a, a², …, a^次数] for a = angles[i]; for example, a = 0.7 with 次数 2 gives
            // [1, 0.7, 0.49].
            using (Mat angleMat = new Mat(angles.Count, 次数 + 1, MatType.CV_64FC1, Scalar.All(1)))
            {
                double* angPtr = (double*)angleMat.DataStart;
                for (int i = 0; i < angles.Count; i++)
                {
                    angPtr[0] = 1;
                    for (int j = 0; j <= 次数; j++)
                        if (j != 0)
                            angPtr[j] = angPtr[j - 1] * angles[i];
                    angPtr += 次数 + 1;
                }
                using var curveIntensityMax = new Mat();
                foreach (var val in vals)
                {
                    if (curveIntensityMax.Empty())
                        val.CopyTo(curveIntensityMax);
                    else
                        Cv2.Max(curveIntensityMax, val, curveIntensityMax);
                }
                float* intensityPtr = (float*)curveIntensityMax.DataStart;
                float[] 最大值数据指针 = new float[curveIntensityMax.Rows * curveIntensityMax.Cols];
                for (int i = 0; i < 最大值数据指针.Length; i++) 最大值数据指针[i] = intensityPtr[i];
                // SVD solves each overdetermined system in the least-squares sense; a pixel whose
                // maximum is 0 gets infinite or NaN coefficients.
                Parallel.For(0, vals[0].Rows * vals[0].Cols, (id) =>
                {
                    using Mat result = new Mat();
                    using Mat yMat = new Mat(angles.Count, 1, MatType.CV_64FC1, Scalar.All(1));
                    double* yMatPtr = (double*)yMat.DataStart;
                    for (int i = 0; i < angles.Count; i++) yMatPtr[i] = datStarts[i][id];
                    Cv2.Solve(angleMat, yMat, result, DecompTypes.SVD);
                    var resultDataPtr = (double*)result.DataStart;
                    for (int i = 0; i <= 次数; i++)
                        系数数据指针[i][id] = resultDataPtr[i] / 最大值数据指针[id];
                });
                this.CoefMats = CoefMats;
            }
        }

        /// <summary>
        /// Evaluates every pixel's curve at one point into a new caller-owned map. ArchAngle and
        /// DegreeAngle turn the point into its cosine, ArmPosition interpolates
        /// CompressionRatioReference, and all cases then share the polynomial sum.
        /// </summary>
        public Mat this[double x, SPRIndexingType indexType = SPRIndexingType.AngleCompressionRatio]
        {
            get
            {
                switch (indexType)
                {
                    case SPRIndexingType.ArchAngle:
                        x = Math.Cos(x);
                        goto case SPRIndexingType.AngleCompressionRatio;
                    case SPRIndexingType.DegreeAngle:
                        x = Math.Cos(Math.PI * x / 180);
                        goto case SPRIndexingType.AngleCompressionRatio;
                    case SPRIndexingType.ArmPosition:
                        // Reference entry k sits at position k/10, so 12.34 becomes 123.4 and
                        // yields 0.4·ref[124] + 0.6·ref[123].
                        x *= 10;
                        int intPart = (int)x;
                        x = CompressionRatioReference[intPart + 1] * (x - intPart) + CompressionRatioReference[intPart] * (intPart + 1 - x);
                        goto case SPRIndexingType.AngleCompressionRatio;
                    case SPRIndexingType.AngleCompressionRatio:
                        Mat result = new Mat(CoefMats[0].Rows, CoefMats[0].Cols, MatType.CV_64FC1, new Scalar(0));
                        // fac runs through 1, x, x², …, so each pixel gets coef0 + coef1·x +
                        // coef2·x² + ….
                        double fac = 1;
                        for (int i = 0; i < CoefMats.Length; i++)
                        {
                            Cv2.ScaleAdd(CoefMats[i], fac, result, result);
                            fac *= x;
                        }
                        return result;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(indexType));
                }
            }
        }

        private SPRCurve wholeVisionCurve;
        public SPRCurve WholeVisionCurve
        {
            get
            {
                if(wholeVisionCurve == null)
                    wholeVisionCurve = this[new Rect2f(0, 0, 1, 1)];
                return wholeVisionCurve;
            }
        }

        private SPRCurve centerVisionCurve;
        public SPRCurve CenterVisionCurve
        {
            get
            {
                if (centerVisionCurve == null)
                    centerVisionCurve = this[new Rect2f(0.2f, 0.2f, 0.6f, 0.6f)];
                return centerVisionCurve;
            }
        }

        /// <summary>
        /// Forwards ratio to CenterVisionCurve.GetOptimalArmPos and returns its result.
        /// </summary>
        public double GetOptimalAngle(double ratio = 0.2) => CenterVisionCurve.GetOptimalArmPos(ratio);

        private List<double> thetas;
        public IReadOnlyList<double> Thetas
        {
            get
            {
                // Entry s is treated as arm position s/10, converted by
                // ArmPositionToLightAngle.PositionTransformFilmAngle and then from radians to
                // degrees; the list is built once.
                if (thetas == null)
                    thetas = Enumerable.Range(0, CompressionRatioReference.Count)
                        .Select(s => ArmPositionToLightAngle.PositionTransformFilmAngle(s / 10.0, 0))
                        .Select(s => s * 180 / Math.PI)
                        .ToList();
                return thetas;
            }
        }

        /// <summary>
        /// Averages each coefficient over a region given as image fractions; because the curve is
        /// linear in its coefficients, the result is the region's mean curve. Pixel sizes are
        /// truncated but are at least 1.
        /// </summary>
        public SPRCurve this[Rect2f roi]
        {
            get
            {
                Rect cvRoi = new Rect((int)(roi.Left * CoefMats[0].Width),
                    (int)(roi.Top * CoefMats[0].Height),
                    Math.Max((int)(roi.Width * CoefMats[0].Width), 1),
                    Math.Max((int)(roi.Height * CoefMats[0].Height), 1));
                double[] CurveCoefAt = new double[CoefMats.Length];
                for (int i = 0; i < CurveCoefAt.Length; i++)
                    using (Mat regions = CoefMats[i][cvRoi])
                    {
                        CurveCoefAt[i] = (double)regions.Mean();
                    }
                return new SPRCurve(CurveCoefAt, CompressionRatioReference, roi);
            }
        }

        /// <summary>
        /// Writes in native byte order: a 24-byte header (creation ticks, then rows, cols, 次数 and
        /// reference count as ints), each reference as 8 bytes, then every coefficient matrix's raw
        /// data from power 0 up. This matches what the loading constructor reads.
        /// </summary>
        public void Save(string saveFile)
        {
            using (var f = System.IO.File.Create(saveFile))
            {
                byte[] writeBuffer = new byte[24];
                unsafe
                {
                    fixed (byte* ptr = writeBuffer)
                    {
                        long* lptr = (long*)ptr;
                        int* iptr = (int*)(lptr + 1);
                        *lptr = this.CreationTime.Ticks;
                        *iptr = CoefMats[0].Rows;
                        iptr[1] = CoefMats[0].Cols;
                        iptr[2] = 次数;
                        iptr[3] = CompressionRatioReference.Count;
                        f.Write(writeBuffer, 0, 24);
                        double* refPtr = (double*)ptr;
                        for (int i = 0; i < CompressionRatioReference.Count; i++)
                        {
                            *refPtr = CompressionRatioReference[i];
                            f.Write(writeBuffer, 0, 8);
                        }
                    }
                }
                // All matrices share one size, so a single rows·cols·8 buffer serves each.
                byte[] buffer = new byte[CoefMats[0].Rows * CoefMats[0].Cols * 8];
                for (int i = 0; i < CoefMats.Length; i++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(CoefMats[i].DataStart, buffer, 0, buffer.Length);
                    f.Write(buffer, 0, buffer.Length);
                }
            }
        }

        /// <summary>
        /// Reads the Save layout and checks the header against the file length before allocating;
        /// derived maps are recomputed lazily.
        /// </summary>
        public unsafe SPRScanResult(string loadPath)
        {
            using (var f = System.IO.File.OpenRead(loadPath))
            {
                byte[] readBuffer = new byte[24];
                f.Read(readBuffer, 0, 24);
                fixed (byte* ptr = readBuffer)
                {
                    long* lptr = (long*)ptr;
                    int* iptr = (int*)(lptr + 1);
                    // The degree comes from the low byte of the stored int.
                    CheckSavedLayout(f.Length, *iptr, iptr[1], (byte)iptr[2], iptr[3]);
                    this.CreationTime = new DateTime(*lptr);
                    this.次数 = (byte)iptr[2];
                    double[] refs = new double[iptr[3]];
                    byte[] refBuffer = new byte[8];
                    for (int i = 0; i < refs.Length; i++)
                    {
                        f.Read(refBuffer, 0, 8);
                        refs[i] = BitConverter.ToDouble(refBuffer, 0);
                    }
                    this.CompressionRatioReference = refs;
                    this.CoefMats = new Mat[次数 + 1];
                    byte[] buffer = new byte[(*iptr) * iptr[1] * 8];
                    for (int i = 0; i < CoefMats.Length; i++)
                    {
                        CoefMats[i] = new Mat(*iptr, iptr[1], MatType.CV_64FC1);
                        f.Read(buffer, 0, buffer.Length);
                        System.Runtime.InteropServices.Marshal.Copy(buffer, 0, CoefMats[i].DataStart, buffer.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Rejects negative sizes, a matrix too large for one byte array, and a file shorter than
        /// the header, references and 次数 + 1 matrices. For example, 100×200 pixels, degree 8 and
        /// 251 references need 24 + 2008 + 9·160000 = 1442032 bytes.
        /// </summary>
        private static void CheckSavedLayout(long fileLength, int rows, int cols, byte degree, int refCount)
        {
            if (rows < 0 || cols < 0 || refCount < 0)
                throw new System.IO.InvalidDataException("Invalid scan file header");
            long matBytes = (long)rows * cols * 8;
            if (matBytes > int.MaxValue)
                throw new System.IO.InvalidDataException("Invalid scan file header");
            if (fileLength - 24 - (long)refCount * 8 < matBytes * (degree + 1))
                throw new System.IO.InvalidDataException("Scan file is shorter than its header describes");
        }

        private static readonly double cosHigher = Math.Cos(0.7363107781851077);
        private static readonly double cosLower = Math.Cos(0.8344855486097889);
        private static readonly double scaleFactor = 1 / (cosHigher - cosLower);
        private static readonly double lineFactor = -cosLower * scaleFactor;
    }
}
