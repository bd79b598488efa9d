/*
 * Extension methods over sets of PartialGrid. They reject sets whose grids collide, save a set
 * with a four-int size tuple as XML, load a set back from a plain or zipped XML file, and turn a
 * valid set into pixel lookups. GetSpotMatrix merges every grid's AllPoints into one row-by-column
 * array of (x, y) centres. GetReadIndex builds on that array to list, for each spot, the flat
 * image indices x + y * imageWidth inside an elliptical spot area and inside mirrored reference
 * rectangles. Both lookups need ValidateArray to pass, so a set with any collision yields null or
 * false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.IO.Compression;
using OpenCvSharp;
using NumSharp;

namespace WeltaDor
{
    public static class PartialGridExtensions
    {
        /// <summary>
        /// Compares each grid with every grid accepted before it and stops at the first collision,
        /// so n grids cost up to n(n-1)/2 CollideWith calls; an empty set passes.
        /// </summary>
        public static bool ValidateArray(this IEnumerable<PartialGrid> ptArray)
        {
            var usedArea = new List<PartialGrid>();
            foreach (var array in ptArray)
            {
                foreach (var registed in usedArea)
                {
                    if (array.CollideWith(registed))
                    {
                        return false;
                    }
                }
                usedArea.Add(array);
            }
            return true;
        }

        public static bool SerializeTo(this IEnumerable<PartialGrid> ptArray, string url, (int, int, int, int) sizeInfo)
        {
            try
            {
                // A ValueTuple is written through its public Item1 and Item2 fields, so the file
                // holds the grid list followed by the four size ints, which is the layout the
                // tuple readers in SerializeFrom expect.
                var serializer = new XmlSerializer(typeof((List<PartialGrid>, (int, int, int, int))));

                // The check is case-sensitive and only looks at the end of the path: "plate1"
                // becomes "plate1.arrays.xml", and "plate1.xml" becomes "plate1.xml.arrays.xml".
                if (!Regex.IsMatch(url, "\\.arrays\\.xml$"))
                {
                    url += ".arrays.xml";
                }

                using (var st = new StreamWriter(url))
                {
                    serializer.Serialize(st, (ptArray.ToList(), sizeInfo));
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure, such as an unwritable path, ends in false after breaking into an
                // attached debugger.
                if (Debugger.IsAttached) Debugger.Break();
                return false;
            }
        }

        /// <summary>
        /// Writes the same tuple layout to a writer the caller owns; the writer is neither flushed
        /// nor closed here.
        /// </summary>
        public static bool SerializeTo(this IEnumerable<PartialGrid> ptArray, TextWriter tw, (int, int, int, int) sizeInfo)
        {
            try
            {
                var serializer = new XmlSerializer(typeof((List<PartialGrid>, (int, int, int, int))));
                serializer.Serialize(tw, (ptArray.ToList(), sizeInfo));
                return true;
            }
            catch (Exception)
            {
                if (Debugger.IsAttached) Debugger.Break();
                return false;
            }
        }

        /// <summary>
        /// Stores an all-zero size, which the readers treat as no size information.
        /// </summary>
        public static bool SerializeTo(this IEnumerable<PartialGrid> ptArray, string url)
        {
            return (ptArray.SerializeTo(url, (0, 0, 0, 0)));
        }

        /// <summary>
        /// Reads the tuple layout from the stream. An empty grid list returns false and leaves the
        /// container as it was. Otherwise the container is replaced, and a false result then only
        /// means the size was all zeros. Exceptions from Deserialize are not caught here.
        /// </summary>
        public static bool SerializeFrom<T>(this T container, Stream st, out (int, int, int, int)? sizeInfo) where T : ICollection<PartialGrid>
        {
            sizeInfo = null;
            var serializer = new XmlSerializer(typeof((List<PartialGrid>, (int, int, int, int))));

            if (serializer.Deserialize(st) is ValueTuple<List<PartialGrid>, ValueTuple<int, int, int, int>> deserialized)
            {
                if (deserialized.Item1.Count == 0)
                {
                    return false;
                }
                container.Clear();
                foreach (var item in deserialized.Item1)
                {
                    container.Add(item);
                }

                if (deserialized.Item2.Item1 == 0 && deserialized.Item2.Item2 == 0 && deserialized.Item2.Item3 == 0 && deserialized.Item2.Item4 == 0)
                {
                    return (false);
                }
                sizeInfo = deserialized.Item2;
                return (true);
            }
            return false;
        }
        /// <summary>
        /// Picks a reader by the file's extension, compared case-sensitively: ".zip" reads the
        /// entry "Grids.xml", ".xml" tries the plain list layout and then the tuple layout, and
        /// anything else returns false. Any exception that reaches the outer catch, for example
        /// from a missing file or a missing zip entry, gives false with sizeInfo null.
        /// </summary>
        public static bool SerializeFrom<T>(this T container, string url, out (int, int, int, int)? sizeInfo)
            where T : ICollection<PartialGrid>
        {
            try
            {
                sizeInfo = null;
                var file = new FileInfo(url);
                if (file.Extension == ".zip")
                {
                    using (var archive = ZipFile.OpenRead(file.FullName))
                    {
                        // GetEntry returns null when the archive has no "Grids.xml", and the
                        // exception that follows is caught by the outer handler.
                        using (var entryStream = archive.GetEntry("Grids.xml").Open())
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof((List<PartialGrid>, (int, int, int, int))));
                            if (serializer.Deserialize(entryStream) is ValueTuple<List<PartialGrid>, ValueTuple<int, int, int, int>> deserialized)
                            {
                                // Unlike the other readers, this path accepts an empty list and
                                // passes an all-zero size through instead of turning it into null.
                                container.Clear();
                                foreach (var item in deserialized.Item1)
                                {
                                    container.Add(item);
                                }
                                sizeInfo = deserialized.Item2;
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
                else if (file.Extension == ".xml")
                {
                    try
                    {
                        // Files holding a bare List<PartialGrid> are read first; they carry no
                        // size, so sizeInfo stays null. A file in the tuple layout has a different
                        // root element, so Deserialize throws and control falls through to the
                        // catch below.
                        var deserializer = new XmlSerializer(typeof(List<PartialGrid>));

                        using (var fs = new FileStream(url, FileMode.Open))
                        {
                            if (deserializer.Deserialize(fs) is List<PartialGrid> deser)
                            {
                                // A readable but empty list returns false without trying the tuple
                                // layout.
                                if (deser.Count == 0) return (false);
                                container.Clear();
                                foreach (var item in deser)
                                {
                                    container.Add(item);
                                }
                                return true;
                            }
                            return (false);
                        }
                    }
                    catch
                    {
                        try
                        {
                            var deserializer = new XmlSerializer(typeof((List<PartialGrid>, (int, int, int, int))));
                            using (var fs = new FileStream(url, FileMode.Open))
                            {
                                if (deserializer.Deserialize(fs) is ValueTuple<List<PartialGrid>, ValueTuple<int, int, int, int>> deser)
                                {
                                    if (deser.Item1.Count == 0) return (false);
                                    container.Clear();
                                    foreach (var item in deser.Item1)
                                    {
                                        container.Add(item);
                                    }
                                    // Here an all-zero size still loads the grids and returns
                                    // true, with sizeInfo left null.
                                    if (deser.Item2.Item1 == 0 && deser.Item2.Item2 == 0 && deser.Item2.Item3 == 0 && deser.Item2.Item4 == 0)
                                    {
                                        sizeInfo = null;
                                    }
                                    else
                                    {
                                        sizeInfo = deser.Item2;
                                    }
                                    return true;
                                }
                                return (false);
                            }
                        }
                        catch (Exception)
                        {
                            if (Debugger.IsAttached) Debugger.Break();
                            return false;
                        }
                    }
                }
                return (false);
            }
            catch (Exception)
            {
                sizeInfo = null;
                return false;
            }
        }
        public static bool SerializeFrom<T>(this T container, string url)
            where T : ICollection<PartialGrid>
        {
            return (SerializeFrom(container, url, out _));
        }

        /// <summary>
        /// Returns null for an empty set or for one that fails ValidateArray. The array is sized
        /// from the largest EndingRow and EndingCol, which are inclusive, so grids ending at row 3
        /// and column 7 give shape (4, 8, 2). Each grid then fills its own row and column range
        /// with AllPoints, whose last axis holds two ints.
        /// </summary>
        public static SpotMatrixLookupable GetSpotMatrix(this IEnumerable<PartialGrid> ptArray)
        {
            if (ptArray.Count() == 0)
            {
                return null;
            }
            if (ptArray.ValidateArray())
            {
                var width = 0;
                var height = 0;
                foreach (var array in ptArray)
                {
                    height = Math.Max(array.EndingRow, height);
                    width = Math.Max(array.EndingCol, width);
                }
                var ptCenters = new NDArray(NPTypeCode.Int32, new Shape(height + 1, width + 1, 2));
                foreach (var array in ptArray)
                {
                    // Slice ends are exclusive, hence the + 1 that keeps each grid's last row and
                    // column.
                    ptCenters[new Slice(array.StartingRow, array.EndingRow + 1, 1), new Slice(array.StartingCol, array.EndingCol + 1, 1)] = array.AllPoints;
                }
                return new SpotMatrixLookupable(ptCenters);
            }
            return null;
        }

        /// <summary>
        /// On success, ptByteID has shape (rows, cols, spot offsets) and satByteID has shape (rows,
        /// cols, reference offsets), both holding flat indices into an image that is
        /// imageSize.Width columns wide. Returns false with all outputs null when the set is empty
        /// or the spot matrix cannot be built.
        /// </summary>
        public static bool GetReadIndex(this IEnumerable<PartialGrid> ptArray, Size imageSize, Size spotSize, Size satShift, Size satSize, out int[,,] ptByteID, out int[,,] satByteID, out SpotMatrixLookupable ptMatrix)
        {
            if (ptArray.Count() == 0)
            {
                ptByteID = null;
                satByteID = null;
                ptMatrix = null;
                return false;
            }
            ptMatrix = ptArray.GetSpotMatrix();
            if (ptMatrix != null)
            {
                var ptCenters = ptMatrix.ptCenters;

                // slide check
                NDArray slideCheckX = np.arange(-spotSize.Width, spotSize.Width + 1, 1)[np.newaxis, Slice.All];
                // Row offsets span -Height..Height and are scaled by Width / Height. With spotSize
                // (4, 2) they become -4..4, giving an ellipse with radius 4 across and 2 down.
                NDArray slideCheckY = np.arange(-spotSize.Height, spotSize.Height + 1, 1)[Slice.All, np.newaxis] * ((float)spotSize.Width / spotSize.Height);

                // A value of zero or less marks an offset inside the ellipse x² + (scaled y)² ≤
                // Width².
                NDArray slideCheckResult = np.power(slideCheckX, 2) + np.power(slideCheckY, 2) - spotSize.Width * spotSize.Width;
                // The flat offset dx + dy * imageWidth uses the unscaled row, so it points at the
                // real pixel.
                NDArray slideCheckIndex = np.arange(-spotSize.Width, spotSize.Width + 1, 1)[np.newaxis, Slice.All] + np.arange(-spotSize.Height, spotSize.Height + 1, 1)[Slice.All, np.newaxis] * imageSize.Width;

                List<int> convertToDirectIndexSlideOffset = new List<int>();
                // Offsets are kept in row-major order. For spotSize (2, 2) this keeps 13 of the
                // 25: five in the centre row, three in each row ±1 and one in each row ±2.
                for (int i = 0; i < slideCheckResult.shape[0]; i++)
                {
                    for (int j = 0; j < slideCheckResult.shape[1]; j++)
                    {
                        if ((int)slideCheckResult[i, j] <= 0)
                        {
                            convertToDirectIndexSlideOffset.Add((int)slideCheckIndex[i, j]);
                        }
                    }
                }
                NDArray convertToDirectIndexSlideOffsetArr = np.array(convertToDirectIndexSlideOffset)[np.newaxis, np.newaxis, Slice.All];

                // sat index
                NDArray satXArr = np.arange(satSize.Width) + satShift.Width;
                NDArray satYArr = np.arange(satSize.Height) + satShift.Height;

                NDArray satallXArr = np.concatenate(new NDArray[] { satXArr, (0 - satXArr) }, 0);
                NDArray satallYArr = np.concatenate(new NDArray[] { satYArr, (0 - satYArr) }, 0);
                NDArray satSpotIndex = satallXArr[np.newaxis, Slice.Ellipsis] + satallYArr[Slice.Ellipsis, np.newaxis] * imageSize.Width;
                // Flattened row-major onto one axis so it broadcasts against every cell the same
                // way as the spot offsets.
                NDArray satSpotIndexFlattened = satSpotIndex.flat[np.newaxis, np.newaxis, Slice.All];

                // Each cell's centre (x, y) becomes x + y * imageWidth, and every offset is added
                // to it. Multiplying by the sign of x turns every index of a cell whose x is 0
                // into 0.
                NDArray _ptByteID = ((ptCenters[Slice.Ellipsis, (Slice)0] + ptCenters[Slice.Ellipsis, (Slice)1] * imageSize.Width)[Slice.Ellipsis, np.newaxis] + convertToDirectIndexSlideOffsetArr)
                    * np.sign(ptCenters[Slice.All, Slice.All, (Slice)0])[Slice.Ellipsis, np.newaxis];

                NDArray _satByteID = ((ptCenters[Slice.Ellipsis, (Slice)0] + ptCenters[Slice.Ellipsis, (Slice)1] * imageSize.Width)[Slice.Ellipsis, np.newaxis] + satSpotIndexFlattened)
                    * np.sign(ptCenters[Slice.All, Slice.All, (Slice)0])[Slice.Ellipsis, np.newaxis];

                ptByteID = (int[,,])_ptByteID.ToMuliDimArray<int>();
                satByteID = (int[,,])_satByteID.ToMuliDimArray<int>();

                return true;
            }
            // ptMatrix is already null here because GetSpotMatrix returned null.
            ptByteID = null;
            satByteID = null;
            return false;
        }
    }
}
