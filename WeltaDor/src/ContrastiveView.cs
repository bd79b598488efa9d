/*
 * Builds a difference image between two frames. In mono mode it subtracts sub from minused and
 * scales the result by level. Otherwise it takes the first channel of each, optionally
 * Gaussian-smooths them as float, and merges the two one-sided differences with a zero third
 * plane, scaled by level back to the input channel type. The Mat-returning overload wraps the ref
 * overload.
 */
using OpenCvSharp;
using System;

namespace WeltaDor
{
    public static class ContrastiveView
    {
        public static Mat Compute(Mat minused, Mat sub, int level = 4, double smooth = double.NaN, bool monoTune = false)
        {
            Mat ret = new Mat();
            Compute(minused, sub, ref ret, level, smooth, monoTune);
            return ret;
        }

        public static void Compute(Mat minused, Mat sub, ref Mat resultContainer, int level = 4, double smooth = double.NaN, bool monoTune = false)
        {
            if (monoTune)
            {
                Cv2.Subtract(minused, sub, resultContainer);
                resultContainer.ConvertTo(resultContainer, resultContainer.Type(), level);
                return;
            }
            using var iSub = sub.ExtractChannel(0);
            using var iMin = minused.ExtractChannel(0);

            // pType records the single-channel type before smoothing turns the copies into float,
            // so the output is converted back to it.
            var pType = iSub.Type();

            if (!double.IsNaN(smooth))
            {
                iSub.ConvertTo(iSub, MatType.CV_32FC1);
                iMin.ConvertTo(iMin, MatType.CV_32FC1);
                Cv2.GaussianBlur(iSub, iSub, new Size(5, 5), smooth, borderType: BorderTypes.Replicate);
                Cv2.GaussianBlur(iMin, iMin, new Size(5, 5), smooth, borderType: BorderTypes.Replicate);
            }

            using var fRed = new Mat();
            using var fBlue = new Mat();
            // For 8-bit input each subtraction saturates at zero, so the first plane holds where
            // sub is brighter and the second where minused is brighter.
            Cv2.Subtract(iSub, iMin, fRed);
            Cv2.Subtract(iMin, iSub, fBlue);
            // A zero plane of the same size and type pads the merge to three channels.
            using var fBlack = new Mat(fRed.Size(), fRed.Type(), Scalar.Black);
            Cv2.Merge(new Mat[] { fRed, fBlue, fBlack }, resultContainer);
            // With level 4, a difference of 20 becomes 80; 8-bit output saturates at 255.
            resultContainer.ConvertTo(resultContainer, pType, level);
        }
    }
}
