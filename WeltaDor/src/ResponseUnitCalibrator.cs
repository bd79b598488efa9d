/*
 * Keeps calibration runs taken at known reference responses, each with a grid of spot readings and
 * a grid of background readings. It turns them into one straight-line fit per grid cell for spot
 * and background. Assigning CalibrationRawData with at least one entry rebuilds both fit grids;
 * the indexer builds them on first access if they are still missing. The object round-trips
 * through XmlSerializer, either as a plain XML file or as an entry inside a zip archive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace WeltaDor
{
    public class ResponseUnitCalibrator
    {
        /// <summary>
        /// Each entry is a reference response, a spot grid [row][col] and a background grid
        /// [row][col]; every entry must have the first entry's shape.
        /// </summary>
        List<(double, double[][], double[][])> calibrationRawData;
        (double, double)[][] CalibrationMatrixSpot;
        (double, double)[][] CalibrationMatrixBackground;

        public static ResponseUnitCalibrator DeSerialize(System.IO.FileInfo file)
        {
            // The extension check is exact and case-sensitive, so ".XML" reaches the exception. A
            // zip must contain an entry named UnitCalibration.xml.
            if (file.Extension == ".xml")
            {
                using (var fs = System.IO.File.OpenRead(file.FullName))
                {
                    return DeSerialize(fs);
                }
            }
            else if (file.Extension == ".zip")
            {
                using (var archive = new System.IO.Compression.ZipArchive(System.IO.File.OpenRead(file.FullName)))
                using (var stream = archive.GetEntry("UnitCalibration.xml").Open())
                {
                    return DeSerialize(stream);
                }
            }
            else
            {
                throw new InvalidOperationException("Unsupported File Format");
            }
        }

        public static ResponseUnitCalibrator DeSerialize (System.IO.Stream st)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ResponseUnitCalibrator));
            return xs.Deserialize(st) as ResponseUnitCalibrator;
        }

        public void Serialize(string url)
        {
            using (var fs = System.IO.File.Create(url))
            {
                Serialize(fs);
            }
        }

        public void Serialize(System.IO.Stream st)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ResponseUnitCalibrator));
            xs.Serialize(st, this);
        }

        public List<(double, double[][], double[][])> CalibrationRawData
        {
            get => calibrationRawData; set
            {
                calibrationRawData = value;
                // An empty list is stored, but any matrices built earlier are kept.
                if (value.Count == 0) return;
                ComputeMatrix();
            }
        }
        /// <summary>
        /// For each cell, fits reference response against measured reading with the origin added as
        /// an extra point, pulling the line toward zero response at zero reading. One entry with
        /// reading 5 at reference 10, plus the origin, gives intercept 0 and slope 2. Fit returns
        /// intercept then slope.
        /// </summary>
        private void ComputeMatrix()
        {
            int nRow = calibrationRawData[0].Item2.Length;
            int nCol = calibrationRawData[0].Item2[0].Length;
            CalibrationMatrixSpot = NestedArrayTools.Initialize(CalibrationMatrixSpot, nRow, nCol);
            CalibrationMatrixBackground = NestedArrayTools.Initialize(CalibrationMatrixBackground, nRow, nCol);
            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    var regPointsSpot = CalibrationRawData.Select(s => (s.Item2[i][j], s.Item1)).ToList();
                    regPointsSpot.Add((0, 0));
                    var coeffSpot = MathNet.Numerics.LinearRegression.SimpleRegression.Fit(regPointsSpot);
                    var regPointsBackground = CalibrationRawData.Select(s => (s.Item3[i][j], s.Item1)).ToList();
                    regPointsBackground.Add((0, 0));
                    var coeffBackground = MathNet.Numerics.LinearRegression.SimpleRegression.Fit(regPointsBackground);
                    CalibrationMatrixSpot[i][j] = coeffSpot;
                    CalibrationMatrixBackground[i][j] = coeffBackground;
                }
            }
        }


        /// <summary>
        /// NRow and NCol read the first raw entry and throw when there is none.
        /// </summary>
        [XmlIgnore]
        public int NRow
        {
            get => CalibrationRawData[0].Item2.Length;
        }
        [XmlIgnore]
        public int NCol
        {
            get => CalibrationRawData[0].Item2[0].Length;
        }




        /// <summary>
        /// Gives the spot fit and background fit for one cell, computing all fits first if they
        /// have not been built.
        /// </summary>
        [XmlIgnore]
        public ((double, double), (double, double)) this[int row, int col]
        {
            get
            {
                if (CalibrationMatrixSpot == null) ComputeMatrix();
                return (CalibrationMatrixSpot[row][col], CalibrationMatrixBackground[row][col]);
            }
        }
    }
}
