/*
 * Holds the centre points of a rectangular spot grid as an NDArray of shape [rows, columns, 2],
 * with X at index 0 and Y at index 1 of the last axis, and exposes it as a read-only dictionary
 * from (row, column) to Point. The constructor records a Y range for each row and an X range for
 * each column. The setters keep widening these ranges, and LookUp uses them to narrow its search
 * before it checks distances. GetReadIndex turns the centres into flat pixel offsets for the spot
 * and satellite areas.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections;
using OpenCvSharp;
using NumSharp;

namespace WeltaDor
{
    /// <summary>
    /// Format Limited Spot Matrix
    /// </summary>
    public class SpotMatrixLookupable : ISpotMatrix, IReadOnlyDictionary<(int, int), Point>, IEnumerable<Point>, IEnumerable<(int, int)>
    {
        public int NRow => nRow;

        public int NCol => nCol;

        public int Count => nRow * nCol;

        public IEnumerable<(int, int)> Keys { get => this; }

        public IEnumerable<Point> Values { get => this; }

        /// <summary>
        /// Yields every cell in row-major order, (0,0), (0,1) and so on up to (nRow-1, nCol-1),
        /// with coordinates truncated to int; Keys and Values walk the same order.
        /// </summary>
        public IEnumerator<KeyValuePair<(int, int), Point>> GetEnumerator()
        {
            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    yield return new KeyValuePair<(int, int), Point>((i, j), new Point((int)ptCenters[i, j, 0], (int)ptCenters[i, j, 1]));
                }
            }
        }
        IEnumerator<Point> IEnumerable<Point>.GetEnumerator()
        {
            foreach (var i in this)
            {
                yield return i.Value;
            }
        }
        IEnumerator<(int, int)> IEnumerable<(int, int)>.GetEnumerator()
        {
            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    yield return (i, j);
                }
            }
        }
        /// <summary>
        /// The non-generic enumerator yields key/value pairs, so a plain foreach sees pairs rather
        /// than points or keys.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<(int, int), Point>>)this).GetEnumerator();
        }

        public Point this[(int, int) key] => this[key.Item1, key.Item2];
        internal NDArray ptCenters;
        /// <summary>
        /// Each row has an inclusive Y range and each column an inclusive X range, seeded from the
        /// first column or first row and then widened over all cells.
        /// </summary>
        protected int[] rowYMin, rowYMax, colXMin, colXMax;
        public readonly int nRow, nCol;
        public SampleSpotDisplayModel[,] viewModelAccessor;
        public SpotMatrixLookupable(NDArray ptCenters)
        {
            this.ptCenters = ptCenters;
            nRow = (int)ptCenters.shape[0];
            nCol = (int)ptCenters.shape[1];
            rowYMin = new int[nRow];
            rowYMax = new int[nRow];
            colXMin = new int[nCol];
            colXMax = new int[nCol];
            // Seeding from a real cell keeps the ranges tight: a row with Y values 100, 103 and 98
            // ends with min 98 and max 103.
            for (int a = 0; a < nRow; a++)
            {
                rowYMin[a] = rowYMax[a] = (int)ptCenters[a, 0, 1];
            }
            for (int a = 0; a < nCol; a++)
            {
                colXMin[a] = colXMax[a] = (int)ptCenters[0, a, 0];
            }
            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    rowYMax[i] = Math.Max(rowYMax[i], (int)ptCenters[i, j, 1]);
                    rowYMin[i] = Math.Min(rowYMin[i], (int)ptCenters[i, j, 1]);
                    colXMax[j] = Math.Max(colXMax[j], (int)ptCenters[i, j, 0]);
                    colXMin[j] = Math.Min(colXMin[j], (int)ptCenters[i, j, 0]);
                }
            }
        }
        /// <summary>
        /// Calculate Read out View
        /// </summary>
        /// <param name="imageSize">width and height of all image</param>
        /// <param name="spotSize">normalized width and height of input spots</param>
        /// <param name="satShift">X and Y offsets from pt</param>
        /// <param name="satSize">normalized width and height of satellite spots</param>
        [Obsolete("Initialize Array Using IEnumerable<SampleSpot> Directly", true)]
        public unsafe bool GetReadIndex(Size imageSize, Size spotSize, Size satShift, Size satSize, out int[,,] ptByteID, out int[,,] satByteID, Mat previewImg = null)
        {
            // The spot area is a filled ellipse around the centre. x runs from -w to w, y runs
            // from -h to h scaled by w/h, and a cell is kept when x² + (scaled y)² - w² <= 0; a 2
            // by 2 spot keeps 13 cells. Each kept cell becomes the flat offset x + y × imageWidth
            // into a row-major single-channel image.
            NDArray m = np.arange(0 - spotSize.Width, spotSize.Width + 1, 1);
            NDArray xSc = (np.power(m, 2)[Slice.NewAxis, Slice.All] + np.power(np.arange(0 - spotSize.Height, spotSize.Height + 1, 1) * ((float)spotSize.Width / spotSize.Height), 2)[Slice.All, Slice.NewAxis] - spotSize.Width * spotSize.Width);
            NDArray xScIndex = np.arange(0 - spotSize.Width, spotSize.Width + 1, 1)[Slice.NewAxis, Slice.All] + np.arange(0 - spotSize.Height, spotSize.Height + 1, 1)[Slice.All, Slice.NewAxis] * imageSize.Width;

            List<int> roiIndexOffset = new List<int>();
            for (int i = 0; i < xSc.shape[0]; i++)
            {
                for (int j = 0; j < xSc.shape[1]; j++)
                {
                    if ((int)xSc[i, j] <= 0)
                    {
                        roiIndexOffset.Add((int)xScIndex[i, j]);
                    }
                }
            }
            var roiIndexOffset0 = np.array(roiIndexOffset)[Slice.NewAxis, Slice.NewAxis, Slice.All];
            // Satellite offsets run from the shift to shift + size - 1 on each axis and are
            // mirrored to the negative side. Pairing every X with every Y gives four blocks, one
            // in each diagonal quadrant around the centre.
            NDArray satXIndexOffsetSide = np.arange(satSize.Width) + satShift.Width;
            NDArray satYIndexOffsetSide = np.arange(satSize.Height) + satShift.Height;
            NDArray satYIndexOffset = np.concatenate(new NDArray[] { satYIndexOffsetSide, 0 - satYIndexOffsetSide }, axis: 0);
            NDArray satXIndexOffset = np.concatenate(new NDArray[] { satXIndexOffsetSide, 0 - satXIndexOffsetSide }, axis: 0);
            var satIndexOffset = (satXIndexOffset[Slice.NewAxis, Slice.Ellipsis] + satYIndexOffset[Slice.Ellipsis, Slice.NewAxis] * imageSize.Width).flat[Slice.NewAxis, Slice.NewAxis, Slice.All];
            // Adding every ROI offset to each spot's flat centre index gives an array of shape
            // [rows, columns, offsets].
            var roiIndices =
                (ptCenters[Slice.Ellipsis, 0] + (ptCenters[Slice.Ellipsis, 1] * imageSize.Width))[Slice.Ellipsis, Slice.NewAxis] + roiIndexOffset0;
            // Multiplying by the sign of X sets every index of a spot whose X is 0 to 0.
            NDArray roiIndices1 = roiIndices * np.sign(ptCenters[Slice.All, Slice.All, 0])[Slice.Ellipsis, Slice.NewAxis];

            var satIndex = (ptCenters[Slice.Ellipsis, 0] + (ptCenters[Slice.Ellipsis, 1] * imageSize.Width))[Slice.Ellipsis, Slice.NewAxis] + satIndexOffset;
            var satIndex1 = satIndex * np.sign(ptCenters[Slice.All, Slice.All, 0])[Slice.Ellipsis, Slice.NewAxis];

            ptByteID = roiIndices1.ToMuliDimArray<int>() as int[,,];
            satByteID = satIndex1.ToMuliDimArray<int>() as int[,,];

            #region Pnly For UI
            // When a preview image is given, a grey copy has every ROI and satellite pixel set to
            // 255 and is shown in a window. The indices are written through a raw pointer, and any
            // that fall outside the image are skipped.
            if (previewImg != null)
            {
                var debug = previewImg.CvtColor(ColorConversionCodes.BGR2GRAY);
                byte* img = (byte*)debug.DataStart.ToPointer();
                long total = debug.Total();
                for (int i = 0; i < ptByteID.GetLength(0); i++)
                {
                    for (int j = 0; j < ptByteID.GetLength(1); j++)
                    {
                        for (int k = 0; k < ptByteID.GetLength(2); k++)
                        {
                            if (ptByteID[i, j, k] >= 0 && ptByteID[i, j, k] < total)
                            {
                                img[ptByteID[i, j, k]] = 255;
                            }
                        }
                    }
                }

                for (int i = 0; i < satByteID.GetLength(0); i++)
                {
                    for (int j = 0; j < satByteID.GetLength(1); j++)
                    {
                        for (int k = 0; k < satByteID.GetLength(2); k++)
                        {
                            if (satByteID[i, j, k] >= 0 && satByteID[i, j, k] < total)
                            {
                                img[satByteID[i, j, k]] = 255;
                            }
                        }
                    }
                }
                Cv2.ImShow("Preview", debug);
                debug.Dispose();
            } 
            #endregion
            return true;
        }
        public int this[int id0, int id1, int id2]
        {
            get
            {
                return (int)ptCenters[id0, id1, id2];
            }
            set
            {
                ptCenters[id0, id1, id2] = value;
                // Axis 0 widens the column's X range and any other axis widens the row's Y range.
                // Ranges only widen, so a moved point's old coordinate still lies inside the range
                // LookUp searches.
                if (id2 == 0)
                {
                    colXMax[id1] = Math.Max(colXMax[id1], value);
                    colXMin[id1] = Math.Min(colXMin[id1], value);
                }
                else
                {
                    rowYMax[id0] = Math.Max(rowYMax[id0], value);
                    rowYMin[id0] = Math.Min(rowYMin[id0], value);
                }
            }
        }
        public Point this[int id0, int id1]
        {
            get
            {
                return new Point((int)ptCenters[id0, id1, 0], (int)ptCenters[id0, id1, 1]);
            }
            set
            {
                ptCenters[id0, id1, 0] = value.X;
                ptCenters[id0, id1, 1] = value.Y;
                // Both ranges are widened in the same way as by the single-coordinate setter.
                colXMax[id1] = Math.Max(colXMax[id1], value.X);
                colXMin[id1] = Math.Min(colXMin[id1], value.X);
                rowYMax[id0] = Math.Max(rowYMax[id0], value.Y);
                rowYMin[id0] = Math.Min(rowYMin[id0], value.Y);
            }
        }
        /// <summary>
        /// Dimension 1 or 2 returns the length of that axis, while 0, negative values and anything
        /// past the last axis return the row count.
        /// </summary>
        public int GetLength(int dimension)
        {
            if (dimension > 0 && dimension < ptCenters.shape.Length)
            {
                return (int)ptCenters.shape[dimension];
            }
            return (int)ptCenters.shape[0];
        }
        /// <summary>
        /// Returns {min Y, max Y} for nth row, or {min X, max X} for nth column
        /// </summary>
        public Tuple<int, int> this[bool lookUpRow, int nth]
        {
            get
            {
                if (lookUpRow)
                {
                    return new Tuple<int, int>(rowYMin[nth], rowYMax[nth]);
                }
                else
                {
                    return new Tuple<int, int>(colXMin[nth], colXMax[nth]);
                }
            }
        }
        /// <summary>
        /// Find whether the matched point exists in spot matrix.
        /// </summary>
        public (int, int)? LookUp(Point target, int L1Tolerance = 16)
        {
            // Rows are kept whose Y range, grown by the tolerance on both sides, strictly contains
            // target.Y, and columns are kept the same way for X. The kept rows and columns are
            // scanned in ascending order, and the first centre within Manhattan distance below the
            // tolerance is returned: target (100, 50) and centre (105, 58) give 5 + 8 = 13 < 16, a
            // match. Null means no centre is that close, and a tolerance of 0 or less never
            // matches.
            SortedSet<int> rows = new SortedSet<int>();
            SortedSet<int> cols = new SortedSet<int>();
            for (int i = 0; i < nRow; i++)
            {
                if ((rowYMin[i] - L1Tolerance < target.Y) && (rowYMax[i] + L1Tolerance > target.Y))
                {
                    rows.Add(i);
                }
            }
            for (int i = 0; i < nCol; i++)
            {
                if ((colXMin[i] - L1Tolerance < target.X) && (colXMax[i] + L1Tolerance > target.X))
                {
                    cols.Add(i);
                }
            }
            foreach (var i in rows)
            {
                foreach (var j in cols)
                {
                    if (Math.Abs((int)(ptCenters[i, j, 0] - target.X)) + Math.Abs((int)(ptCenters[i, j, 1] - target.Y)) < L1Tolerance)
                    {
                        return (i, j);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Any index inside the grid counts as present, because every cell holds a point.
        /// </summary>
        public bool ContainsKey((int, int) key)
        {
            return key.Item1 >= 0 && key.Item2 >= 0 && key.Item1 < nRow && key.Item2 < nCol;
        }

        public bool TryGetValue((int, int) key, out Point value)
        {
            if (ContainsKey(key))
            {
                value = this[key];
                return true;
            }
            value = default;
            return false;
        }
    }

}
