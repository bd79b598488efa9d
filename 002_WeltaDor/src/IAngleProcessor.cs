/*
 * Brightness computations over a set of frames of type T; AngleProcessorPlain implements it for
 * byte[,] frames.
 */
using System.Drawing;

namespace WeltaDor
{
    public interface IAngleProcessor<T>
    {
        float ComputeSingleImage(T image, Point? leftTop = null, Point? rightBot = null);

        float[] ComputeCurve(Point? leftTop = null, Point? rightBot = null);

        float[,] ComputeHistogram(int threshold, int estimationLower, int estimationUpper);
    }
}
