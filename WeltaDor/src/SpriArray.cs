/*
 * Stores an array layout as XML through XmlSerializer, to and from streams or file paths: its
 * grids, spots, default spot size and the image width it was recorded at. The public fields are
 * what gets written, so renaming one changes the stored format.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using OpenCvSharp;


namespace WeltaDor
{
    /// <summary>
    /// Sampling Spot Matrix
    /// Pri file structure.
    /// </summary>
    public class SpriArray
    {
        /// <summary>
        /// List of grid in best fit
        /// </summary>
        public List<PartialGrid> Grids;
        public List<SampleSpotDisplayModel> Spots;
        public int DefaultSpotSize;
        public int RecordedImageWidth;
        /// <summary>
        /// The spot size is stored as a fraction of image width so it carries over to images of
        /// another width. The setter rounds to the nearest pixel: 0.0234 at width 1000 gives 23.4 +
        /// 0.5, truncated to 23.
        /// </summary>
        public double RatioDefaultSpotSize
        {
            get => DefaultSpotSize / (double)RecordedImageWidth;
            set => DefaultSpotSize = (int)(value * RecordedImageWidth + 0.5);
        }
        
        /// <summary>
        /// The stream is left open for the caller.
        /// </summary>
        public void Save(Stream st)
        {
            XmlSerializer ser = new XmlSerializer(typeof(SpriArray));
            ser.Serialize(st, this);
        }
        /// <summary>
        /// File.Create overwrites an existing file.
        /// </summary>
        public void Save(string url)
        {
            using (FileStream st = File.Create(url))
            {
                Save(st);
            }
        }
        public static SpriArray Load(Stream st)
        {
            XmlSerializer ser = new XmlSerializer(typeof(SpriArray));
            // DTDs are ignored and no resolver is set, so no external entities or documents are
            // fetched while reading.
            using (XmlReader reader = XmlReader.Create(st, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                return ser.Deserialize(reader) as SpriArray;
            }
        }
        public static SpriArray Load(string url)
        {
            using (FileStream st = File.OpenRead(url))
            {
                XmlSerializer ser = new XmlSerializer(typeof(SpriArray));
                using (XmlReader reader = XmlReader.Create(st, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    return ser.Deserialize(reader) as SpriArray;
                }
            }
        }
    }



}
