/*
 * Numeric and geometric helpers for image analysis. Polynomial coefficients run lowest power
 * first, so the fits here feed the Horner evaluators directly; the per-pixel fit returns one
 * coefficient image per power. The point tests build on one integer cross product: areas, side
 * tests, then triangle and quadrilateral membership. Grid lists are checked pairwise for overlap
 * and merged by threading one array through each grid.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using NumSharp;
using NumSharp.Generic;

namespace WeltaDor
{
    public static class CVTools
    {
        /// <summary>
        /// Horner's rule over doubles read straight from the Mat data, so coef must be a continuous
        /// CV_64FC1 column with the constant at row 0. Coefficients 1, 2, 3 at x = 2 give 3·2+2 =
        /// 8, then 8·2+1 = 17.
        /// </summary>
        public static unsafe double 多项式求值(this Mat coef, double x)
        {
            var dat = (double*)coef.DataStart;
            double value = dat[coef.Rows - 1];
            for(int i = coef.Rows - 2; i >= 0; i--)
            {
                value = value * x + dat[i];
            }
            return value;
        }
        /// <summary>
        /// Same Horner evaluation for a list; an empty list throws.
        /// </summary>
        public static double 多项式求值(this IReadOnlyList<double> coef, double x)
        {
            double value = coef[coef.Count - 1];
            for (int i = coef.Count - 2; i >= 0; i--)
            {
                value = value * x + coef[i];
            }
            return value;
        }

        /// <summary>
        /// Fits every pixel separately. For each linear index it takes that byte from every image
        /// as the sample at the matching xs entry, solves the Vandermonde system by SVD, and writes
        /// the power-i coefficient into ret[i] at the same index. Images are read as continuous
        /// buffers sized by ys[0], so all images must match that size.
        /// </summary>
        public static unsafe Mat[] 高次最小二乘(IReadOnlyList<double> xs, IReadOnlyList<Mat> ys, int 次数)
        {
            if(次数 > 10) throw new ArgumentException("过高的拟合次数不被支持");
            foreach (var mat in ys)
                if (mat.Type() != MatType.CV_8UC1)
                    throw new ArgumentException("Wrong Mat Type");

            var datStarts = new byte*[ys.Count];
            for(int i = 0; i < datStarts.Length; i++)
                datStarts[i] = (byte*)ys[i].DataStart;
            // Row i holds 1, xs[i], xs[i]², …, each column made by multiplying the previous one by
            // xs[i]. The matrix is filled once and only read by the parallel loop.
            using(var 范德蒙 = new Mat(xs.Count, 次数 + 1, MatType.CV_64FC1, Scalar.All(1.0)))
            {
                double* datStart = (double*)范德蒙.DataStart;
                for (int i = 0; i < xs.Count; i++)
                {
                    datStart[0] = 1;
                    for (int j = 0; j <= 次数; j++)
                    {
                        if (j != 0)
                            datStart[j] = datStart[j - 1]* xs[i];
                    }
                    datStart += 次数 + 1;
                }


                Mat[] ret = new Mat[次数 + 1];
                double*[] retPtrs = new double*[ret.Length];
                for (int i = 0; i <= 次数; i++)
                {
                    ret[i] = new Mat(ys[0].Rows, ys[0].Cols, MatType.CV_64FC1);
                    retPtrs[i] = (double*)ret[i].DataStart;
                }
                // Each iteration owns its sample and result Mats and writes only index id of each
                // output, so iterations share nothing writable.
                Parallel.For(0, ys[0].Rows * ys[0].Cols, (int id) =>
                {
                    using (var 返回系数 = new Mat())
                    using (var 对应点值 = new Mat(xs.Count, 1, MatType.CV_64FC1, Scalar.All(1.0)))
                    {
                        double* 对应点值DatStart = (double*)对应点值.DataStart;
                        for (int i = 0; i < xs.Count; i++)
                        {
                            对应点值DatStart[i] = datStarts[i][id];
                        }
                        Cv2.Solve(范德蒙, 对应点值, 返回系数, DecompTypes.SVD);
                        var coefStart = (double*)返回系数.DataStart;
                        for (int i = 0; i <= 次数; i++)
                        {
                            retPtrs[i][id] = coefStart[i];
                        }
                    }
                });
                return ret;
            }



        }
        public static unsafe double[] 导数求根(IReadOnlyList<double> coef)
        {
            var 导数系数 = new Mat(coef.Count - 1, 1, MatType.CV_64FC1);
            double* datStart = (double*)导数系数.DataStart;
            var roots = new Mat();
            for(int i = 1; i < coef.Count; i++)
            {
                datStart[i - 1] = i * coef[i];
            }
            Cv2.SolvePoly(导数系数, roots, 300);
            throw new Exception();
        }
        /// <summary>
        /// Single-series fit returning degree+1 coefficients, constant first; points (0,1), (1,3),
        /// (2,5) at degree 1 give 1 and 2.
        /// </summary>
        public static unsafe double[] 高次最小二乘(IReadOnlyList<double> xs, IReadOnlyList<double> ys, int 次数)
        {
            if (次数 > 10) throw new ArgumentException("过高的拟合次数不被支持");
            using (var 范德蒙 = new Mat(xs.Count, 次数 + 1, MatType.CV_64FC1, Scalar.All(1.0)))
            using (var 对应点值 = new Mat(xs.Count, 1, MatType.CV_64FC1, Scalar.All(1.0)))
            using (var 返回系数 = new Mat())
            {
                double* 范德蒙DatStart = (double*)范德蒙.DataStart;
                double* 对应点值DatStart = (double*)对应点值.DataStart;
                for (int i = 0; i < xs.Count; i++)
                {
                    对应点值DatStart[i] = ys[i];
                    范德蒙DatStart[0] = 1;
                    for (int j = 0; j <= 次数; j++)
                    {
                        if (j != 0)
                            范德蒙DatStart[j] = 范德蒙DatStart[j - 1] * xs[i];
                    }
                    范德蒙DatStart += 次数 + 1;
                }
                Cv2.Solve(范德蒙, 对应点值, 返回系数, DecompTypes.SVD);
                double[] ret = new double[次数 + 1];
                double* retStart = (double*)返回系数.DataStart;
                for (int i = 0; i <= 次数; i++)
                {
                    ret[i] = retStart[i];
                }
                return ret;
            }
        }
        /// <summary>
        /// Fits y = k·x² + b·x + losq after averaging y over points with exactly equal x, so the
        /// three items are the square coefficient, the slope and the constant.
        /// </summary>
        public static unsafe (float k, float b, float losq) 二次最小二乘(IEnumerable<(float x, float y)> pts)
        {
            //没有去除掉xError太大的
            SortedDictionary<float, (float num, float ysum)> avgData = new SortedDictionary<float, (float num, float ysum)>();
            foreach (var xy in pts)
                if (avgData.TryGetValue(xy.x, out var avgd))
                    avgData[xy.x] = (avgd.num + 1, avgd.ysum + xy.y);
                else
                    avgData.Add(xy.x, (1, xy.y));

            using (var 范德蒙 = new Mat(avgData.Count, 3, MatType.CV_32FC1, Scalar.All(1.0)))
            using (var 对应点值 = new Mat(avgData.Count, 1, MatType.CV_32FC1, Scalar.All(1.0)))
            using (var 返回系数 = new Mat())
            {
                float* 范德蒙DatStart = (float*)范德蒙.DataStart;
                float* 对应点值DatStart = (float*)对应点值.DataStart;
                // The number of distinct x values, not the number of points, picks the case.
                switch (avgData.Count)
                {
                    case 0://没有点，返回默认值  
                        return (0,0,0);
                    case 1://一个点，t = 0时斜率恒斜率为0
                        // One distinct x yields the averaged y of its points.
                        var single = avgData.First().Value;
                        return (0, 0, single.ysum / single.num);
                    case 2://两个点，二次项系数为0
                        // Two distinct x values give the line through their averaged y: (0,1) and
                        // (2,5) give slope (1−5)/(0−2) = 2 and intercept 1, so the result is (0,
                        // 2, 1).
                        var xys = avgData.Select(xy => (x: xy.Key, y: xy.Value.ysum / xy.Value.num)).ToArray();
                        float kp = (xys[0].y - xys[1].y) / (xys[0].x - xys[1].x);
                        return (0, kp, xys[0].y - kp * xys[0].x);
                    default:
                        foreach (var xy in avgData)
                        {
                            范德蒙DatStart[0] = xy.Key * xy.Key;
                            范德蒙DatStart[1] = xy.Key;
                            范德蒙DatStart[2] = 1;
                            对应点值DatStart[0] = xy.Value.ysum/ xy.Value.num;
                            范德蒙DatStart += 3;
                            对应点值DatStart++;
                        }
                        // Three points fix the parabola exactly, so LU solves the square system;
                        // more points use an SVD least-squares fit.
                        if (avgData.Count == 3)
                            Cv2.Solve(范德蒙, 对应点值, 返回系数, DecompTypes.LU);
                        else
                            Cv2.Solve(范德蒙, 对应点值, 返回系数, DecompTypes.SVD);
                        var retStart = (float*)返回系数.DataStart;
                        return (retStart[0], retStart[1], retStart[2]);
                }
            }
        }
        public static OpenCvSharp.Point ToCVPoint(this System.Drawing.Point pt)
        {
            return new OpenCvSharp.Point(pt.X, pt.Y);
        }
        public static OpenCvSharp.Point RatioTransform(this OpenCvSharp.Point origin, double ratioX, double ratioY)
        {
            return new OpenCvSharp.Point(origin.X * ratioX, origin.Y * ratioY);
        }
        /// <summary>
        /// Walks the set in sorted order and returns the zero-based rank of the element the set's
        /// comparer calls equal, or -1; in {2, 5, 9}, the value 9 gives 2.
        /// </summary>
        public static int IndexOfValue<T>(this SortedSet<T> set, T value)
        {
            if (set.Count == 0) return -1;
            var enumerator = set.GetEnumerator();
            int ind = 0;
            while (enumerator.MoveNext())
            {
                if (set.Comparer.Compare(value, enumerator.Current) == 0)
                {
                    return ind;
                }
                ind++;
            }
            return -1;
        }
        //所有Slides的InImage位置区域都不重叠
        public static bool ValidateArray(this IList<PartialGrid> ptArray, int NRow, int NCol)
        {
            // Each unordered pair is checked once (j below i). Any collision gives false, and zero
            // or one grid passes.
            bool vali = true;
            for (int i = 0; i < ptArray.Count; i++)
                for (int j = 0; j < i; j++)
                    vali &= !ptArray[i].CollideWith(ptArray[j]);
            return vali;
        }
        /// <summary>
        /// Each grid receives the array returned by the previous one, so list order sets the merge
        /// order.
        /// </summary>
        public static NDArray MergeArray(this IList<PartialGrid> ptArray, NDArray existingArray)
        {
            if (existingArray.Shape.Size != 3)
                if (existingArray.Shape[2] != 2)
                    throw new ArgumentException("Existing Array Having Wrong Shape");
            foreach (var item in ptArray)
            {
                existingArray = item.DumpToArray(existingArray);
            }
            return existingArray;
        }
        public static NDArray MergeArray(this IList<PartialGrid> ptArray)
        {
            // Starts from an empty Int32 array of shape 0×0×2 and threads it through the grids as
            // the overload above does.
            NDArray ret = np.zeros(new Shape(new int[] { 0, 0, 2 }), NPTypeCode.Int32);
            if (ret.Shape.Size != 3)
                if (ret.Shape[2] != 2)
                    throw new ArgumentException("Existing Array Having Wrong Shape");
            foreach (var item in ptArray)
            {
                ret = item.DumpToArray(ret);
            }
            return ret;
        }

        /// <summary>
        /// Strict Manhattan test: (0,0) to (3,4) is 7, so distance 7 fails and 8 passes.
        /// </summary>
        public static bool L1Close(this System.Drawing.Point origin, System.Drawing.Point pt0, int distance)
        {
            return Math.Abs(origin.X - pt0.X) + Math.Abs(origin.Y - pt0.Y) < distance;
        }
        public static bool L1Close(this System.Drawing.Point origin, OpenCvSharp.Point pt0, int distance)
        {
            return Math.Abs(origin.X - pt0.X) + Math.Abs(origin.Y - pt0.Y) < distance;
        }
        public static bool L1Close(this OpenCvSharp.Point origin, System.Drawing.Point pt0, int distance)
        {
            return Math.Abs(origin.X - pt0.X) + Math.Abs(origin.Y - pt0.Y) < distance;
        }
        public static bool L1Close(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, int distance)
        {
            return Math.Abs(origin.X - pt0.X) + Math.Abs(origin.Y - pt0.Y) < distance;
        }


        /// <summary>
        /// Compares squared distance with distance² to avoid a root: (0,0) to (3,4) gives 25, which
        /// fails for 5 and passes for 6.
        /// </summary>
        public static bool L2Close(this System.Drawing.Point origin, System.Drawing.Point pt0, int distance)
        {
            return (origin.X - pt0.X) * (origin.X - pt0.X) + (origin.Y - pt0.Y) * (origin.Y - pt0.Y)< distance * distance;
        }
        public static bool L2Close(this System.Drawing.Point origin, OpenCvSharp.Point pt0, int distance)
        {
            return (origin.X - pt0.X) * (origin.X - pt0.X) + (origin.Y - pt0.Y) * (origin.Y - pt0.Y) < distance * distance;
        }
        public static bool L2Close(this OpenCvSharp.Point origin, System.Drawing.Point pt0, int distance)
        {
            return (origin.X - pt0.X) * (origin.X - pt0.X) + (origin.Y - pt0.Y) * (origin.Y - pt0.Y) < distance * distance;
        }
        public static bool L2Close(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, int distance)
        {
            return (origin.X - pt0.X) * (origin.X - pt0.X) + (origin.Y - pt0.Y) * (origin.Y - pt0.Y) < distance * distance;
        }

        //向右（符号向下）为正，向左为负
        public static int CrossProduct(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, OpenCvSharp.Point pt1)
        {
            // Twice the signed area of origin, pt0, pt1: origin (0,0), pt0 (1,0), pt1 (0,1) gives
            // 1, swapping the two points gives −1, and collinear points give 0.
            return (pt0.X - origin.X) * (pt1.Y - origin.Y) - (pt0.Y - origin.Y) * (pt1.X - origin.X);
        }
        //同向为正，反向为负
        public static int DotProduct(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, OpenCvSharp.Point pt1)
        {
            return (pt0.X - origin.X) * (pt1.X - origin.X) + (pt0.Y - origin.Y) * (pt1.Y - origin.Y);
        }
        public static int CrossArea(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, OpenCvSharp.Point pt1)
        {
            return Math.Abs(CrossProduct(origin, pt0, pt1));
        }
        public static bool InTriangle(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, OpenCvSharp.Point pt1, OpenCvSharp.Point pt2)
        {
            // Origin is inside or on an edge exactly when the three sub-triangle areas around it
            // sum to the whole; integer areas make this comparison exact.
            return origin.CrossArea(pt0, pt1) + origin.CrossArea(pt0, pt2) + origin.CrossArea(pt1, pt2) == pt0.CrossArea(pt1, pt2);
        }
        public static bool LineSplits(this OpenCvSharp.Point origin, OpenCvSharp.Point diagnal, OpenCvSharp.Point pt0, OpenCvSharp.Point pt1)
        {
            // True only when pt0 and pt1 lie strictly on opposite sides of the line through origin
            // and diagnal; a point on that line gives false.
            return origin.CrossProduct(diagnal, pt0) * origin.CrossProduct(diagnal, pt1) < 0;
        }
        //四角形凸性分类 或 三角分类
        public static int IsTeragon(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, OpenCvSharp.Point pt1, OpenCvSharp.Point pt2, out OpenCvSharp.Point diagnal)
        {
            // Tries pt0, pt1, pt2 in turn as the corner opposite origin and returns the first
            // index whose line through origin splits the other two, else -1. diagnal is set only
            // if the other pair's line also splits origin from that corner, so both diagonals
            // cross; otherwise it stays (0,0). For origin (0,0), pt0 (2,2), pt1 (2,0), pt2 (0,2),
            // the crosses −4 and 4 split. From (2,0) to (0,2), origin gives 4 and pt0 gives −4, so
            // diagnal is (2,2) and 0 is returned.
            diagnal = default;
            if (origin.LineSplits(pt0, pt1, pt2))
            {
                if (pt1.LineSplits(pt2, origin, pt0))
                    diagnal = pt0;
                return 0;
            }
            if (origin.LineSplits(pt1, pt0, pt2))
            {
                if (pt0.LineSplits(pt2, origin, pt1))
                    diagnal = pt1;
                return 1;
            }
            if (origin.LineSplits(pt2, pt0, pt1))
            {
                if (pt0.LineSplits(pt1, origin, pt2))
                    diagnal = pt2;
                return 2;
            }
            return -1;
        }
        //四角形凸性分类 或 三角分类
        public static int IsTeragon(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, OpenCvSharp.Point pt1, OpenCvSharp.Point pt2)
        {
            return origin.IsTeragon(pt0, pt1, pt2, out _);
        }
        public static bool InTetragon(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, OpenCvSharp.Point pt1, OpenCvSharp.Point pt2, OpenCvSharp.Point pt3)
        {
            // Treats pt0–pt1 as a diagonal and tests the triangles on either side of it; the last
            // term adds points strictly inside that diagonal.
            return origin.InTriangle(pt0, pt1, pt2) || origin.InTriangle(pt0, pt1, pt3) || (origin.CrossProduct(pt0, pt1) == 0 && origin.DotProduct(pt0, pt1) < 0);
        }
        public static bool OnLineSeg(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, OpenCvSharp.Point pt1)
        {
            // The point must be collinear and point to the two ends in opposite directions, so the
            // endpoints themselves, with dot product 0, are excluded.
            return origin.CrossProduct(pt0, pt1) == 0 && origin.DotProduct(pt0, pt1) < 0;
        }
        public static bool InClosedTetragon(this OpenCvSharp.Point origin, OpenCvSharp.Point pt0, OpenCvSharp.Point pt1, OpenCvSharp.Point pt2, OpenCvSharp.Point pt3)
        {
            // Adds points strictly inside the sides pt0–pt2, pt0–pt3, pt1–pt2 and pt1–pt3, which
            // are the sides when pt0–pt1 is the diagonal.
            return origin.InTetragon(pt0, pt1, pt2, pt3) || origin.OnLineSeg(pt0, pt2) || origin.OnLineSeg(pt0, pt3) || origin.OnLineSeg(pt1, pt2) || origin.OnLineSeg(pt1, pt3);
        }
    }
}
