/*
 * Draws iso-brightness outlines of a source image onto a canvas. The first channel is lightly
 * blurred and its grey range found. At each threshold from min to max, in steps of step, the
 * external contours of brighter pixels are kept if long enough. All kept contours are drawn one
 * pixel wide in white into canvas, which is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace WeltaDor
{
    public static class BrightnessContour
    {

        public static unsafe Mat GenerateContour(this Mat source, Mat canvas, int step = 4, int smallestCloseLine = 64)
        {
            // Both limits start at 32, so the threshold sweep always covers 32 even when every
            // pixel is brighter or every pixel is darker.
            int min = 32;
            int max = 32;
            using var tInp = new Mat();
            using var channel = source.ExtractChannel(0);
            Cv2.GaussianBlur(channel, tInp, new Size(3, 3), 1, 0.75, BorderTypes.Replicate);
            using var tmp = new Mat();
            // sll is a minimum contour length; e.g. a 640x480 source with the default 64 gives
            // (480 + 640)/64 = 17 points.
            var sll = (source.Rows + source.Cols) / smallestCloseLine;
            var rangeLock = new object();
            tInp.ForEachAsByte((p, _) =>
            {
                lock (rangeLock)
                {
                    if (*p < min)
                        min = *p;
                    else
                    if (*p > max)
                        max = *p;
                }
            });
            List<Mat> ps = new();
            for (int i = min; i < max; i += step)
            {
                Mat[] tPoints;
                Cv2.FindContours(tInp - Scalar.All(i), out tPoints, tmp, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                // A contour is kept only if it is longer than a quarter of the longest contour at
                // this threshold and also longer than sll.
                var minSize = 0;
                foreach (var tmpv in tPoints)
                    minSize = Math.Max(tmpv.Rows, minSize);
                minSize /= 4;
                foreach (var p in tPoints)
                    if (p.Rows > minSize && p.Rows > sll)
                        ps.Add(p);
            }
            Cv2.DrawContours(canvas, ps.ToArray(), -1, Scalar.White, 1);
            return canvas;
        }
    }
}
