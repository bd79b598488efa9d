/*
 * A grid of spot centres looked up by row and column. SpotMatrixLookupable implements it.
 */
using OpenCvSharp;

namespace WeltaDor
{
    public interface ISpotMatrix
    {
        int NRow { get; }
        int NCol { get; }
        Point this[int id0, int id1] { get; }

        int GetLength(int dimension);
        (int, int)? LookUp(Point target, int L1Tolerance = 16);
    }
}
