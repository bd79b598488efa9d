/*
 * Computes per-frame mean brightness and a per-pixel map of where brightness first turns upward,
 * working on frames held as byte[,] arrays. The type is marked obsolete as an error, so any use of
 * it fails to compile. All methods read the frames given to the constructor, except
 * ComputeSingleImage, which works on its argument.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace WeltaDor
{
    [Obsolete("请使用 IList<OpenCvSharp.Mat> 的拓展方法", true)]
    public class AngleProcessorPlain : IAngleProcessor<byte[,]>
    {
        byte[][,] images;
        public AngleProcessorPlain(byte[][,] images)
        {
            this.images = images;
        }
        public float ComputeSingleImage(byte[,] image, Point? leftTop = null, Point? rightBot = null)
        {
            leftTop ??= new Point(0, 0);
            // The default far corner is the array size minus leftTop; image[j, i] puts X on the
            // second dimension.
            rightBot ??= new Point(image.GetLength(1) - leftTop.Value.X, image.GetLength(0) - leftTop.Value.Y);
            var avg = 0f;
            for (int i = leftTop.Value.X; i < rightBot.Value.X; i++)
            {
                for (int j = leftTop.Value.Y; j < rightBot.Value.Y; j++)
                {
                    avg += image[j, i];
                }
            }
            // Divides the sum by the rectangle area; e.g. a 2x2 region summing to 400 returns 100.
            return avg / ((rightBot.Value.X - leftTop.Value.X) * (rightBot.Value.Y - leftTop.Value.Y));
        }

        public float[] ComputeCurve(Point? leftTop = null, Point? rightBot = null)
        {
            leftTop ??= new Point(0, 0);
            rightBot ??= new Point(images[0].GetLength(0) - leftTop.Value.X, images[0].GetLength(1) - leftTop.Value.Y);
#pragma warning disable S3267 // Loops should be simplified with "LINQ" expressions
            var result = new float[images.Length];
            Parallel.For(0, images.Length, i =>
            {
                for (int j = leftTop.Value.X; j < rightBot.Value.X; j++)
                {
                    for (int k = leftTop.Value.Y; k < rightBot.Value.Y; k++)
                    {
                        // Here X is the first index of images[i][j, k], and each parallel
                        // iteration writes only result[i].
                        result[i] += images[i][j, k];
                    }
                }
                result[i] /= (rightBot.Value.X - leftTop.Value.X) * (rightBot.Value.Y - leftTop.Value.Y);
            });
            return result;
#pragma warning restore S3267 // Loops should be simplified with "LINQ" expressions
        }

        public float[,] ComputeHistogram(int threshold, int estimationLower, int estimationUpper)
        {
            var result = new float[images[0].GetLength(0), images[0].GetLength(1)];

            Parallel.For(0, images[0].GetLength(0), i =>
            {
                Parallel.For(0, images[0].GetLength(1), j =>
                {
                    // Pixels darker than threshold in either bound frame are marked -1.
                    if (images[estimationLower][i, j] < threshold || images[estimationUpper][i, j] < threshold)
                    {
                        result[i, j] = -1;
                    }
                    else
                    {
                        var d_suppressed = estimationLower;
                        // Walks the frames between the bounds. d_suppressed keeps the latest frame
                        // where brightness fell, and the first rise returns the integer midpoint
                        // of that frame and the frame before the rise; e.g. falls at 3 and 4, then
                        // a rise at 6, give (4 + 5)/2 = 4.
                        for (int k = estimationLower + 1; k < estimationUpper; k++)
                        {
                            if (images[k][i, j] < images[k - 1][i, j])
                                d_suppressed = k; // Continuously record the first rise of relative illumination intensity
                            if (images[k][i, j] > images[k - 1][i, j])
                            {
                                result[i, j] = (d_suppressed + k - 1) / 2; // Obtain a position near SPRangle 
                                return;
                            }
                        }
                        // With no rise between the bounds, the pixel gets the midpoint of the two
                        // bounds.
                        result[i, j] = (estimationLower + estimationUpper) / 2; // Obtain a position near SPRangle
                    }
                });
            });
            return result;
        }
    }
}
