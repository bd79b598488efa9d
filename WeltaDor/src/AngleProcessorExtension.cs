/*
 * Turns a sequence of frames taken across stage positions into angle-resolved measurements. A
 * streaming pipeline resizes each frame and keeps exponentially decayed running sums of stage
 * position and image. On shutdown it normalises the averaged frames by a per-pixel maximum, sorts
 * them by averaged position and hands them to a callback. The other extension methods work on a
 * finished frame list. FindDistortionAnchor finds per-frame top and bottom rows that CropToFit
 * uses to crop and rescale frames, the ComputeCurve and ComputeSPR family build per-frame
 * grey-level histograms, mean brightness and the frame index of lowest brightness, and the heat
 * map methods repeat that minimum search per pixel.
 */
using CommunityToolkit.HighPerformance;

using NumSharp;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace WeltaDor
{
    public static class AngleProcessorExtension
    {
        /// <summary>
        /// 快速创建一个数据管道: 喂入原始图像和时间戳,管道负责处理图像并给出响应的 <see cref="SPR"/>
        /// 处理包含自动去除极端值,计算全视野角谱,插值计算SPR以提高SPR分辨率
        /// </summary>
        /// <param name="数据回调"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static IPipelineIn<(DateTime, float, float, UMat, Mat)> 创建处理器(Action<double[], Mat[]> 数据回调, string url = "")
        {
            // Each entry pairs the decay-weighted mean stage X with the decay-weighted mean frame
            // at that moment; entries only accumulate during streaming and are consumed once on
            // shutdown.
            List<(double spr, Mat image)> xs = new();
            // Every incoming frame is resized in place to 612x612, so all running sums below share
            // this size.
            Size resizeResolution = new(612, 612);
            Size blurKernelSize = new(9, 9);
            float valMaxCumulator = 0;
            // Per-pixel maximum of the averaged frames, taken only over frames whose stage X is
            // below 5; on shutdown it becomes the divisor that normalises every stored frame.
            UMat valMax = new(UMatUsageFlags.None);
            UMat valMin = new(UMatUsageFlags.None);
            // Any existing file at url is removed first, and a new archive is created there only
            // when url is non-empty.
            if (File.Exists(url)) { File.Delete(url); }
            if (url != "") { ZipFile.Open(url, ZipArchiveMode.Create).Dispose(); }

            // Decay factor of the running sums: each new sample enters with weight 1 and older
            // ones shrink by 0.8 per frame, so the total weight tends towards 1/(1-0.8) = 5.
            var decayFactor = 0.8f;
            var cumulativeWeight = 0f;
            var sumX = 0f;
            var sumXSq = 0f;
            UMat sumY = new(UMatUsageFlags.None);
            UMat sumXY = new(UMatUsageFlags.None);


            var (feeder, pout) =
            Pipline.CreateFeeder<(DateTime time, float stageX, float stageY, UMat image, Mat mask), UMat>
                ((dat, id) =>
                {
                    Cv2.Resize(dat.image, dat.image, resizeResolution);

                    // After three frames the weight is 0.64 + 0.8 + 1 = 2.44, and dividing sumX by
                    // it gives a weighted mean of the recent stage X values.
                    cumulativeWeight = cumulativeWeight * decayFactor + 1;
                    sumX = sumX * decayFactor + dat.stageX;
                    sumXSq = sumXSq * decayFactor + dat.stageX * dat.stageX;



                    // The first frame seeds sumY; later frames go through AddWeighted, so sumY =
                    // 0.8*sumY + image, matching the scalar sums above.
                    if (sumY.Empty())
                        dat.image.CopyTo(sumY);
                    else
                        Cv2.AddWeighted(sumY, decayFactor, dat.image, 1, 0, sumY);


                    // Accumulates each frame scaled by its stage X, with the same seeding and the
                    // same decay.
                    if (sumXY.Empty())
                        dat.image.ConvertTo(sumXY, dat.image.Type(), dat.stageX);
                    else
                        Cv2.AddWeighted(sumXY, decayFactor, dat.image, dat.stageX, 0, sumXY);

                    //计算响应度
                    var ret = new Mat();
                    // Dividing sumY by cumulativeWeight yields the decay-weighted mean frame as
                    // 32-bit float, a new Mat per frame that is stored in xs.
                    sumY.ConvertTo(ret, MatType.CV_32FC1, 1f / cumulativeWeight);

                    xs.Add((sumX / cumulativeWeight, ret));

                    // Only frames with stage X below 5 feed the normalising maximum.
                    if (dat.stageX < 5)
                    {
                        valMaxCumulator++;
                        if (valMax.Empty())
                            ret.CopyTo(valMax);
                        else
                            Cv2.Max(valMax, ret, valMax);
                    }

                    if (valMin.Empty())
                        ret.CopyTo(valMin);
                    else
                        Cv2.Min(ret, valMin, valMin);

                    // The resized frame is passed downstream; the accumulation does not alter it
                    // further.
                    return dat.image;
                });

            // When the pipeline finishes, the last stored entry is dropped and, when valMax holds
            // data, every remaining frame is divided per pixel by it (scale 1, type kept by -1). The entries are
            // then sorted by averaged stage X, and the callback receives positions and frames as
            // two index-aligned arrays.
            pout.OnShutDownCompleted += () =>
            {
                if (xs.Count > 0) xs.RemoveAt(xs.Count - 1);
                if (!valMax.Empty())
                Parallel.ForEach(xs, (x) =>
                {
                    // Each parallel iteration writes only to its own frame.
                    Cv2.Divide(x.image, valMax, x.image, 1, -1);
                });
                valMax.Dispose();
                valMin.Dispose();
                sumY.Dispose();
                sumXY.Dispose();
                xs.Sort((x, y) => x.spr.CompareTo(y.spr));

                数据回调(xs.Select(s => s.spr).ToArray(), xs.Select(s => s.image).ToArray());
            };
            return feeder;
        }

        /// <summary>
        /// <para>去极值亮度分布</para>
        /// <para>计算非极端值亮度像素,计算出平均亮度和标准差</para>
        /// </summary>
        /// <param name="图像"></param>
        /// <param name="极小值"></param>
        /// <param name="极大值"></param>
        /// <returns>平均亮度和标准差</returns>
        /// <exception cref="NotSupportedException"></exception>
        public static unsafe (float, float) 去极值亮度分布(this Mat 图像, int 极小值 = 32, int 极大值 = 224)
        {
            int totalPointCounter = 0;
            float avgBrightness = 0;
            float sumBrightnessSq = 0;
            var type = 图像.Type();
            // Only 8-bit types with one to three channels are read, and the scan walks every byte
            // from DataStart to DataEnd, so all channels are pooled; any other type throws
            // NotSupportedException.
            if (type == MatType.CV_8UC1 || type == MatType.CV_8UC2 || type == MatType.CV_8UC3)
            {
                for (byte* p = (byte*)图像.DataStart.ToPointer(), top = (byte*)图像.DataEnd.ToPointer();
                    p != top; p++)
                {
                    // Both bounds are exclusive: with the defaults 32 and 224, only values 33..223
                    // count.
                    if (*p > 极小值 && *p < 极大值)
                    {
                        totalPointCounter++;
                        avgBrightness += *p;
                        sumBrightnessSq += (*p) * (*p);
                    }
                }
            }
            else
            {
                throw new NotSupportedException();
            }
            // The standard deviation comes from sqrt(E[x²] - mean²); e.g. the values 100 and 140
            // give mean 120 and sqrt(14800 - 14400) = 20. If no byte lies in range, both divisions
            // are 0/0 and the results are NaN.
            avgBrightness /= totalPointCounter;
            sumBrightnessSq /= totalPointCounter;
            return (avgBrightness, (float)Math.Sqrt(sumBrightnessSq - (avgBrightness * avgBrightness)));
        }

        /// <summary>
        /// <para>搜索边界</para>
        /// <para>返回的尺寸数据如果需要为正的数,需要在以降低精确度为代价的情况下进行变换</para>
        /// <para>(查找上下边界的精确度与计算出的响应度V(θ)的精确度成正比)</para>
        /// <para>为了以最小的精确度降低代价获得精确的上下边界,需求计算出的响应度V(θ)的精确度需要足够高</para>
        /// </summary>
        /// <param name="图像">要搜索的8位单通道图像,如果需要搜索的图像非8位单通道,该图像将被转换成8位单通道</param>
        /// <param name="搜索步数">用于调整亮度的步数,被用于查找边缘线的绝迹亮度值,这是一个调整精确度的变量(详见 <paramref name="搜索步长"/>)</param>
        /// <param name="搜索步长">每一步的搜索粒度</param>
        /// <returns></returns>
        public static unsafe (float topMax, float bottomMax, float centor) 查找边界线(this Mat 图像, int 搜索步数 = 0, int 搜索步长 = 1)
        {
            using var timage = new Mat();
            if (图像.Type() != MatType.CV_8UC1)
            {
                // Non-8-bit input is scaled by 1/256 into the local timage, so a 16-bit range maps
                // onto 0..255; the caller's Mat is left as it is.
                图像.ConvertTo(timage, MatType.CV_8UC1, 1.0 / 256);
                图像 = timage;
            }
            // clen is a third of the width; only contour points in the middle third (between clen
            // and cri) are counted.
            int clen = 图像.Width / 3;
            int cri = clen * 2;
            int rm = 图像.Height / 2;
            // psl starts clen bytes before the buffer midpoint and psr at column 2*clen of the
            // first row. Both walk backwards clen bytes, so tmean sums a run near the image middle
            // and bmean a run on the top row.
            byte* psl = (byte*)图像.DataEnd - 图像.Height * 图像.Width / 2 - clen;
            byte* psr = (byte*)图像.DataStart + 2 * clen;
            float tmean = 0;
            float bmean = 0;
            for (int rem = 0; rem < clen; rem++)
            {
                tmean += *(psl--);
                bmean += *(psr--);
            }
            // Starting threshold: a 3:2 weighted mean of the middle run and the top-row run; e.g.
            // means 100 (middle) and 50 (top row) give (2*50 + 3*100)/5 = 80.
            int c_l_b = (int)(2 * bmean + 3 * tmean) / (5 * clen);

            float tslen = 0;
            float bslen = 0;
            int c_tmp = 0;
            int c_dmp = 0;
            // With the default 搜索步数 of 0 the loop runs once, at c_l_b. Otherwise it sweeps from
            // c_l_b-(steps/2)*stride to c_l_b+(steps/2)*stride; e.g. 4 steps of 2 give thresholds
            // c_l_b-4..c_l_b+4, five passes in all.
            for (int db = c_l_b - 搜索步数 / 2 * 搜索步长; db <= c_l_b + 搜索步数 / 2 * 搜索步长; db += 搜索步长)
            {
                // Subtracting db saturates darker pixels to zero, so FindContours treats only
                // pixels brighter than db as foreground.
                using var tmp = (Mat)(图像 - Scalar.All(db));
                tmp.FindContours(out var tpoints, out _, RetrievalModes.External, ContourApproximationModes.ApproxNone);
                // The longest external contour is taken as the edge outline; when no contour
                // exists at this threshold, reading tpoints[0] throws IndexOutOfRangeException.
                Point[] mp = tpoints[0];
                for (int i = 0; i < tpoints.Length; i++)
                    if (tpoints[i].Length > mp.Length)
                        mp = tpoints[i];
                foreach (var p in mp)
                    if (p.X > clen && p.X < cri)
                    {
                        // Points below the half-height row rm add to the bottom average and the
                        // rest add to the top one, summed over all threshold passes.
                        if (p.Y > rm)
                        {
                            bslen += p.Y;
                            c_dmp++;
                        }
                        else
                        {
                            tslen += p.Y;
                            c_tmp++;
                        }
                    }
            }
            // Returns the mean Y of the upper and lower edge points and the mean of the middle
            // run; a side with no points gives NaN.
            return (tslen / c_tmp, bslen / c_dmp, tmean / clen);
        }

        /// <summary>
        /// 查找上下基准点
        /// </summary>
        /// <param name="images"></param>
        /// <param name="sigma"></param>
        /// <param name="sharpenLevel"></param>
        /// <returns>变形的上下锚点的y轴坐标</returns>
        public static (int[] tops, int[] bots) FindDistortionAnchor
            (this IList<Mat> images, int sigma = 13, int sharpenLevel = 7)
        {
            // The tall 1x51 kernel drives unsharp masking along columns, and the 51x25 kernel then
            // smooths mostly horizontally.
            var vKSize = new Size(1, 51);
            var hKSize = new Size(51, 25);
            // searchMap[i, row] holds, for frame i, the sum over columns of log(pixel + 1), giving
            // one row profile per frame; it is sized from the first frame's height.
            var searchMap = new double[images.Count, images[0].Height];
            // Frames are enhanced in parallel on clones, so the inputs are unchanged, and each
            // worker writes only its own row of searchMap.
            Parallel.For(0, images.Count, i =>
            {
                using Mat image = images[i].Clone();
                //使用反锐化掩模+双向高斯滤波对图像进行增强
                using var tmp = new Mat();
                // Three rounds of sharpen-then-smooth are applied.
                for (int j = 0; j < 3; j++)
                {
                    //第一步是反锐化掩模
                    Cv2.GaussianBlur(image, tmp, vKSize, sigma);
                    // Weights k and 1-k give image + (k-1)(image - blur); with sharpenLevel 7 this
                    // is 7*image - 6*blur, saturated to the image type.
                    Cv2.AddWeighted(image, sharpenLevel, tmp, 1 - sharpenLevel, 0, image);

                    //第二步是对空心柱区域进行增强
                    Cv2.GaussianBlur(image, image, hKSize, sigma / 2, sigma / 4);
                }

                //只能计算出行响应矩阵,又由于该图像中高反射率,低透视的位置的行反射率小于低反射率,高透视的位置,所以只需要生成行响应矩阵就足够表明
                //变形位置了
                for (int p = 0; p < image.Height; p++)
                {
                    // Pixels are read as byte, and log(v + 1) keeps zero pixels at 0.
                    for (int h = 0; h < image.Width; h++)

                        //计算整个矩阵的行反射率和,行数越多,反射率和中结构效应越不明显
                        searchMap[i, p] += Math.Log(image.Get<byte>(p, h) + 1);
                }
            });

            //寻找反射率最高的上下区域
            var c_t1 = 0;
            var c_t2 = 0;
            var t_1 = double.MinValue;
            var t_2 = double.MinValue;
            //上空心柱的行亮度总和一定小于下空心柱的响应度,因此只需要从最中心的图像开始搜寻两个不一样的最大峰
            //对应着上/下区域
            for (int i = 0; i < images[0].Height / 2; i++)
            {
                // Only frame 0 seeds the search: the strongest row in its upper half becomes the
                // starting top anchor, and the strongest row in its lower half the starting bottom
                // anchor. Strict > keeps the first row on ties.
                if (searchMap[0, i] > t_1)
                {
                    c_t1 = i;
                    t_1 = searchMap[0, i];
                }
            }
            for (int i = images[0].Height / 2; i < images[0].Height; i++)
            {
                if (searchMap[0, i] > t_2)
                {
                    c_t2 = i;
                    t_2 = searchMap[0, i];
                }
            }
            //通过变化速率最大限制寻找上下曲线的极点处u
            var tops = new int[images.Count];
            var bots = new int[images.Count];
            // For each frame, both anchors hill-climb from the previous frame's result. They move
            // towards smaller indices while the previous row is larger, then towards larger
            // indices while the next row is larger, and stop at a local maximum that becomes the
            // start for the next frame.
            for (int i = 0; i < images.Count; i++)
            {
                while (c_t1 > 0 && searchMap[i, c_t1] < searchMap[i, c_t1 - 1])
                    c_t1--;
                while (c_t1 < searchMap.GetLength(1) - 1 && searchMap[i, c_t1] < searchMap[i, c_t1 + 1])
                    c_t1++;
                tops[i] = c_t1;
                while (c_t2 > 0 && searchMap[i, c_t2] < searchMap[i, c_t2 - 1])
                    c_t2--;
                while (c_t2 < searchMap.GetLength(1) - 1 && searchMap[i, c_t2] < searchMap[i, c_t2 + 1])
                    c_t2++;
                bots[i] = c_t2;
            }
            // The first and last anchors are kept as found. Interior anchors become the integer
            // mean of three neighbours, then tops are held non-decreasing and bottoms
            // non-increasing against the already smoothed predecessor; e.g. tops 10,16,13,10
            // become 10,13,13,10.
            var tmpTops = new int[images.Count];
            var tmpBots = new int[images.Count];
            tmpTops[0] = tops[0];
            tmpTops[images.Count - 1] = tops[images.Count - 1];
            tmpBots[0] = bots[0];
            tmpBots[images.Count - 1] = bots[images.Count - 1];
            for (int i = 1; i < images.Count - 1; i++)
            {
                tmpTops[i] = (tops[i - 1] + tops[i] + tops[i + 1]) / 3;
                tmpTops[i] = tmpTops[i] > tmpTops[i - 1] ? tmpTops[i] : tmpTops[i - 1];
                tmpBots[i] = (bots[i - 1] + bots[i] + bots[i + 1]) / 3;
                tmpBots[i] = tmpBots[i] < tmpBots[i - 1] ? tmpBots[i] : tmpBots[i - 1];
            }
            return (tmpTops, tmpBots);
        }

        /// <summary>
        /// 恢复矩阵的形变
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="top"></param>
        /// <param name="bot"></param>
        /// <returns></returns>
        public static Mat RevertDistortion(this Mat mat, int top, int bot)
        {
            // Takes rows top up to bot (exclusive) across the full width and stretches them back
            // to the original size, so the anchor band fills the whole frame.
            var originalSize = mat.Size();
            return mat[top, bot, 0, mat.Width].Resize(originalSize);
        }
        /// <summary>
        /// 从整个数据集中裁剪掉形变部分
        /// </summary>
        /// <param name="images"></param>
        /// <param name="anchors"></param>
        /// <returns></returns>
        public static IEnumerable<Mat> CropToFit(this IList<Mat> images, (int[] tops, int[] bots) anchors)
        {
            // Lazy: each frame is cropped only when enumerated, using the anchors at the same
            // index, so both anchor arrays must be at least as long as the list.
            for (int i = 0; i < images.Count; i++)
                yield return RevertDistortion(images[i], anchors.tops[i], anchors.bots[i]);
        }
        /// <summary>
        /// 从整个数据集中裁剪掉形变部分
        /// </summary>
        /// <param name="images"></param>
        /// <param name="anchors"></param>
        /// <returns></returns>
        public static IList<Mat> CropToFitToList(this IList<Mat> images, (int[] tops, int[] bots) anchors)
            => images.CropToFit(anchors).ToList();
        /// <summary>
        /// 从整个数据集中裁剪掉形变部分
        /// </summary>
        /// <param name="images"></param>
        /// <returns></returns>
        [Obsolete("此方法每次调用都会从新计算变形锚点,浪费运算资源巨大.使用已经计算好的锚点来恢复形变")]
        public static IList<Mat> CropToFitToList(this IList<Mat> images)
            => CropToFitToList(images, images.FindDistortionAnchor());

        /// <summary>
        /// Builds a 256-bin grey-level histogram of the selected area for each frame (row i is
        /// frame i); the default area is the first frame's full size.
        /// </summary>
        public static double[,] ComputeCurveHeatMap(this IList<Mat> images, Rect? selectedArea = null)
        {
            var ret = new double[images.Count, 256];
            selectedArea ??= new Rect(new Point(0, 0), images[0].Size());
            Parallel.For(0, images.Count, i =>
            {
                // Pixels are read as bytes, and each parallel worker writes only row i of ret.
                images[i][selectedArea.Value].GetArray(out byte[] x);
                foreach (var val in x)
                    ret[i, val]++;
            });

            return ret;
        }

        public static double[] ComputeCurve(this IList<Mat> images,
            out double[,] curveHeatMap, Rect? selectedArea = null)
        {
            selectedArea ??= new Rect(new Point(0, 0), images[0].Size());
            var curveHeatMap_ = images.ComputeCurveHeatMap(selectedArea);
            var ret = new double[images.Count];
            Parallel.For(0, images.Count, i =>
            {
                var lum = 0d;
                // Mean brightness is recovered from the histogram as Σ k·count[k] / area; e.g. a
                // 2x2 area with two pixels at 10 and two at 30 gives (20 + 60)/4 = 20.
                for (int k = 0; k < 256; k++)
                {
                    lum += k * curveHeatMap_[i, k];
                }
                ret[i] = lum / (selectedArea.Value.Width * selectedArea.Value.Height);
            });
            curveHeatMap = curveHeatMap_;
            return ret;
        }
        /// <summary>
        /// 通过求平均亮度计算
        /// </summary>
        /// <param name="images">载入的图片</param>
        /// <param name="selectedArea">整副图片的计算范围,该范围越大,计算出的SPR精确度越高</param>
        /// <returns></returns>
        public static double[] ComputeCurve(this IList<Mat> images, Rect? selectedArea = null)
            => images.ComputeCurve(out _, selectedArea);

        public static double ComputeSPR(this IList<Mat> images, out double[] curve,
            out double[,] curveHeatMap, Rect? selectedArea = null)
        {
            selectedArea ??= new Rect(new Point(0, 0), images[0].Size());
            curve = images.ComputeCurve(out curveHeatMap, selectedArea);

            // The result is the mean index of all frames sharing the lowest curve value; e.g. the
            // curve 5,3,4,3 has its minimum 3 at indices 1 and 3, giving (1 + 3)/2 = 2. An empty
            // curve returns 0. The value is a frame index.
            var mi1 = double.MaxValue;
            var cou = 1d;
            var sstn = 0d;
            for (int i = 0; i < curve.Length; i++)
            {
                if (curve[i] < mi1)
                {
                    mi1 = curve[i];
                    cou = 1;
                    sstn = i;
                }
                else if (curve[i] == mi1)
                {
                    cou++;
                    sstn += i;
                }
            }
            return sstn / cou;
        }

        public static double ComputeSPR(this IList<Mat> images, out double[,] curveHeatMap, Rect? selectedArea = null)
            => images.ComputeSPR(out _, out curveHeatMap, selectedArea);

        public static double ComputeSPR(this IList<Mat> images, out double[] curve, Rect? selectedArea = null)
            => images.ComputeSPR(out curve, out _, selectedArea);

        public static double ComputeSPR(this IList<Mat> images, Rect? selectedArea = null)
            => images.ComputeSPR(out _, out _, selectedArea);
        /// <summary>
        /// 计算热力图,该热力图包含对应每一个坐标的SPR,该图的SPR分辨率极高,但误差极大
        /// </summary>
        /// <param name="images"></param>
        /// <returns></returns>
        public static double[,] ComputeSPRHeatMap(this IList<Mat> images)
        {
            // The result is indexed [x, y], width first, and each pixel gets the mean frame index
            // of its lowest brightness, with the same tie rule as ComputeSPR.
            var width = images[0].Width;
            var height = images[0].Height;
            var ret = new double[width, height];
            //提前储存图片数组,可提高性能
            var arrayData = new List<byte[]>();
            foreach (var image in images)
            {
                image.GetArray(out byte[] data);
                arrayData.Add(data);
            }
            // id is the row-major pixel offset, so x = id % width and y = id / width, counting one
            // byte per pixel.
            Parallel.For(0, width * height, id =>
            {
                var mi1 = double.MaxValue;
                var cou = 1d;
                var ssumSPR = 0d;
                for (int i = 0; i < images.Count; i++)
                {
                    if (arrayData[i][id] < mi1)
                    {
                        mi1 = arrayData[i][id];
                        cou = 1;
                        ssumSPR = i;
                    }
                    else if (arrayData[i][id] == mi1)
                    {
                        cou++;
                        ssumSPR += i;
                    }
                }
                ret[id % width, id / width] = ssumSPR / cou;
            });
            return ret;
        }

        /// <summary>
        /// 使用方法 <see cref="ComputeSPRHeatMap(IList{Mat})"/> 计算SPR值,再基于SPR值的频率生成直方图
        /// </summary>
        /// <param name="images"></param>
        /// <param name="heatMap"></param>
        /// <returns></returns>
        public static double[] ComputeSPRHistogram(this IList<Mat> images, out double[,] heatMap)
        {
            heatMap = images.ComputeSPRHeatMap();
            var ret = new double[images.Count];
            foreach (var spr in heatMap)
            {
                // Each per-pixel value is truncated to an int bin, so a tie average of 2.5 counts
                // under bin 2; every mean index lies in 0..Count-1, which the bins cover.
                ret[(int)spr]++;
            }
            return ret;
        }

        public static double[] ComputeSPRHistogram(this IList<Mat> images)
            => images.ComputeSPRHistogram(out _);

        /// <summary>
        /// 矩阵转置
        /// </summary>
        /// <param name="ori"></param>
        /// <returns></returns>
        public static double[,] Transpose(this double[,] ori)
            => (double[,])new NDArray(ori).transpose().ToMuliDimArray<double>();

        /// <summary>
        /// 矩阵  X方向 水平镜像
        /// </summary>
        /// <param name="ori"></param>
        /// <returns></returns>
        public static double[,] FlipX(this double[,] ori)
            => (double[,])new NDArray(ori)[new Slice(null, null, -1)].ToMuliDimArray<double>();

        /// <summary>
        /// 矩阵  Y方向 垂直镜像
        /// </summary>
        /// <param name="ori"></param>
        /// <returns></returns>
        public static double[,] FlipY(this double[,] ori)
            => (double[,])new NDArray(ori)[Slice.Ellipsis, new Slice(null, null, -1)].ToMuliDimArray<double>();
    }
}
