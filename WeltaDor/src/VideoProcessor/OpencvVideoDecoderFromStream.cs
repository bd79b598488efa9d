/*
 * Reads single-channel frames by index from a video supplied as a stream. Init clears older files
 * from a temp folder under AppData, copies the stream into a uniquely named file there, and opens
 * it with OpenCV. The indexer reads forward and rewinds when an earlier frame is asked for.
 * Dispose closes the capture and deletes the file.
 */
using OpenCvSharp;
using System;
using System.IO;

namespace WeltaDor.VideoProcessor
{
    public class OpencvVideoDecoderFromStream : IDisposable
    {
        string vidFile = "";
        VideoCapture cap = new();
        public OpencvVideoDecoderFromStream() { }

        /// <summary>
        /// Initializa Video Stream, File get loadded into a temp folder and be reported upon disposal
        /// </summary>
        /// <param name="st"></param>
        public void Init(Stream st, string extension = ".mov")
        {
            //Creating Loading stream into tempfile
            var appdat = Environment.GetEnvironmentVariable("AppData") + "\\PlexArrayHT";

            if (!Directory.Exists(appdat)) { Directory.CreateDirectory(appdat); }

            var tempFolder = appdat + "\\.videoexchange";
            if (Directory.Exists(tempFolder) == false) { Directory.CreateDirectory(tempFolder); }

            // Leftover files from earlier runs are removed. Any file still held open, for example
            // by another instance, fails to delete and is skipped.
            foreach (var f in Directory.GetFiles(tempFolder))
            {
                try
                {
                    File.Delete(f);
                }
                catch (Exception) { }
            }
            vidFile = tempFolder + "\\" + Guid.NewGuid().ToString("N")+  extension;

            var fileS = File.Create(vidFile);
            st.CopyTo(fileS);

            // The copy is flushed and closed before Open, so the capture sees the complete file.
            fileS.Flush();
            fileS.Close();
            fileS.Dispose();

            cap.Monocrome = 1; //12= mono


            cap.Open(vidFile);
        }
        public Mat this[int ind]
        {
            get
            {
                Mat mat = new Mat();
                while (true)
                {
                    // Frames are only read forward. Asking for index 3 while at position 5 rewinds
                    // to 0, reads and discards frames 0 to 2, and returns frame 3. Each call
                    // returns a new Mat, which the caller owns.
                    if (cap.PosFrames > ind)
                    {
                        cap.PosFrames = 0;
                    }
                    if (cap.PosFrames == ind)
                    {
                        if (cap.Read(mat))
                        {
                            // Only channel 0 is kept, so a colour frame comes back as one plane.
                            Cv2.ExtractChannel(mat, mat, 0);
                            return mat;
                        }
                        else
                        {
                            throw new InvalidOperationException("Failed in Reading Frame");
                        }
                    }
                    else
                    {
                        if (!cap.Read(mat))
                        {
                            throw new InvalidOperationException("Failed in Reading Frame");
                        }
                    }
                }
            }

        }
        public int FrameCount => cap.FrameCount;
        public void Dispose()
        {
            // The capture is released first, because the file cannot be deleted while the capture
            // holds it open. Delete failures are ignored.
            cap?.Dispose();
            try { 
                File.Delete(vidFile);
            }
            catch { }
        }
    }
}
