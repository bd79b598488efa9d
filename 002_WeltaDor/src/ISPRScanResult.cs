/*
 * Per-pixel result of an angle scan. SPRScanResult implements it.
 */
using OpenCvSharp;

namespace WeltaDor
{
    public interface ISPRScanResult
    {
        Mat Thickness { get; }
        double MeanAngle { get; }
        Mat this[double x, SPRIndexingType indexType = SPRIndexingType.AngleCompressionRatio] { get; }

        Mat Render(double dynamicRange = 0.5);
        void Save(string saveFile);
    }
}
