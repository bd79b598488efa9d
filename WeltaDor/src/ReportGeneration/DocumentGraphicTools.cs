/*
 * Turns sample spots into a grey-level background image. ArrangeSpotArray places each spot's ratio
 * position and radius into a row-by-column grid, Actrualize scales those ratios to pixel points on
 * a given canvas, and DrawBackground fills the quadrilateral between neighbouring grid points with
 * the mean of its four corner values. The calls are meant to be chained in that order.
 */
using DocumentFormat.OpenXml.Office.CoverPageProps;
using OpenCvSharp;
using System.Collections.Generic;

namespace WeltaDor.ReportGeneration;

public static class DocumentGraphicTools
{

    public static Point3d[,] ArrangeSpotArray(this IEnumerable<SampleSpot> spots, int nRow, int nCol)
    {
        Point3d[,] positionInfo = new Point3d[nRow,nCol];
        foreach (var spot in spots)
        {
            // Row and Col must lie within nRow and nCol. A later spot with the same cell
            // overwrites an earlier one, and cells with no spot stay (0, 0, 0).
            positionInfo[spot.Row, spot.Col] = new Point3d(spot.RatioPositionX, spot.RatioPositionY, spot.RatioRadius);
        }

        return positionInfo;
    }

    public static Point[,] Actrualize(this Point3d[,] ori, Mat canvas)
    {
        Point[,] positionInfo = new Point[ori.GetLength(0),ori.GetLength(1)];
        for (int i = 0; i < positionInfo.GetLength(0); i++)
        {
            for (int j = 0; j < positionInfo.GetLength(1); j++)
            {
                // The radius (Z) is dropped. On a 2840-pixel-wide canvas, X = 0.5 gives pixel
                // column 1420.
                positionInfo[i, j] = new Point(canvas.Width * ori[i,j].X, canvas.Height * ori[i,j].Y);
            }
        }
        return positionInfo;
    }

    public static Mat DrawBackground(this Point[,] positionInfo, int[,] backgrounds,Mat? canvas =null)
    {
        if(canvas == null)
        {
            // With no canvas given, a 2840 x 2840 single-channel 8-bit image is used.
            canvas = new Mat(2840,2840, MatType.CV_8UC1, Scalar.All(0));
        }

        for (int i = 0; i < positionInfo.GetLength(0) - 1; i++)
        {
            for (int j = 0; j < positionInfo.GetLength(1) - 1; j++)
            {
                // The fill value is the integer mean of the four corner backgrounds, so corners
                // 10, 20, 30 and 41 give 101 / 4 = 25. backgrounds must be at least as large as
                // each index used here.
                Cv2.FillConvexPoly(canvas, new Point[] {
                    positionInfo[i, j],
                    positionInfo[i,j+1],
                    positionInfo[i+1,j+1],
                    positionInfo[i+1,j]}, new Scalar((backgrounds[i, j] + backgrounds[i+1,j] + backgrounds[i,j+1] + backgrounds[i+1,j+1]) / 4));
            }
        }
        return canvas;
    }
}
