/*
 * Holds a named pair of single-channel images with start and end timestamps, and round-trips them
 * through XML as PNG byte arrays. The Mat properties are skipped by XML, while the byte-array
 * properties encode on read and decode on write. RenderedData passes both images to
 * ContrastiveView.Compute and PNG-encodes the result.
 */
using OpenCvSharp;
using System.Xml.Serialization;

namespace WeltaDor
{
    public class ImageSubstractionView
    {

        [XmlIgnore]
        public Mat imgStart { get; private set; }
        public byte[] ImgStartData
        {
            get
            {
                // If either image is empty this returns null, so a half-filled view writes no
                // image data instead of an empty PNG.
                if (NotInitialized) { return null; }
                if (Cv2.ImEncode(".png", imgStart, out byte[] data))
                {
                    return data;
                }
                return null;
            }
            set
            {
                // A null value is ignored and the current image is kept; decoding forces
                // grayscale, and ExtractChannel(0) keeps the result single-channel.
                if (value != null)
                {
                    imgStart = Cv2.ImDecode(value, ImreadModes.Grayscale).ExtractChannel(0);
                }
            }
        }
        [XmlIgnore]
        public Mat imgEnd { get; private set; }
        public byte[] ImgEndData
        {
            get
            {
                if (NotInitialized) { return null; }
                if (Cv2.ImEncode(".png", imgEnd, out byte[] data))
                {
                    return data;
                }
                return null;
            }
            set
            {
                if (value != null)
                {
                    imgEnd = Cv2.ImDecode(value, ImreadModes.Grayscale).ExtractChannel(0);
                }
            }
        }

        [XmlIgnore]
        public byte[] RenderedData
        {
            get
            {
                using (Mat rendered = Render())
                {
                    Cv2.ImEncode(".png", rendered, out byte[] data);
                    return data;
                }
            }
        }

        /// <summary>
        /// The private constructor starts both images as empty Mats, so this stays true until both
        /// images hold data.
        /// </summary>
        public bool NotInitialized { get { return imgStart.Empty() || imgEnd.Empty(); } }

        public long StartTime { get; set; }
        public long EndTime { get; set; }

        public string Name { get; set; }

        private ImageSubstractionView()
        {
            imgStart = new Mat();
            imgEnd = new Mat();
            Name = "";
        }
        public ImageSubstractionView(string name, Mat start, Mat end, long tStart, long tEnd)
        {
            StartTime = tStart;
            EndTime = tEnd;
            // Only the first channel is kept, so a colour input is cut to one channel rather than
            // converted to gray.
            imgStart = start.ExtractChannel(0);
            imgEnd = end.ExtractChannel(0);
            Name = name;
        }

        private Mat Render(bool grayScale = false)
        {
            // The difference gain (level) is fixed at 4, and RenderedData calls this with the default
            // grayScale of false.
            return ContrastiveView.Compute(imgStart, imgEnd, level: 4, monoTune: grayScale);
        }
        private Mat Render(Mat compareTo, bool grayScale = false)
        {
            return ContrastiveView.Compute(imgStart, compareTo, level: 4, monoTune: grayScale);
        }
    }
}
