/*
 * Presents several video files as one frame sequence indexed from zero. The constructor opens each
 * file once to check frame size, stores each video's cumulative end index in CoverageDict, and
 * builds a coarse lookup table mapping index / LookupUnit to the first video that can hold that
 * index. The indexer combines both to turn a merged index into a video and a local frame position.
 * It then opens that video on demand and keeps it only through a weak reference, so idle captures
 * can be collected. GetSampleDefinitions extracts flow phases per file and shifts their times by
 * CoverageDict.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WeltaDor
{
    public class MergedVideoCapture
    {
        public int Width { get; private set; } = -1;
        public int Height { get; private set; } = -1;
        public int FPS { get; private set; } = -1;
        /// <summary>
        /// First frame of the first video reduced to channel 0; stays an empty Mat when the list is
        /// empty.
        /// </summary>
        public Mat RepresentaionImage { get; set; } = new Mat();

        public MergedVideoCapture(IReadOnlyList<string> videoURLs)
        {
            VideoURLs = videoURLs.ToList();
            var weakVideos = new List<WeakReference<VideoCapture>>();
            WeakVideos = weakVideos;
            if (videoURLs.Count > 0)
            {
                List<int> coverageDict = new List<int>();
                CoverageDict = coverageDict;
                using (var videoCapture = new VideoCapture (videoURLs[0], VideoCaptureAPIs.FFMPEG))
                {
                    using (var viscreen = new Mat ())
                    {
                        videoCapture.Read(viscreen);
                        RepresentaionImage = viscreen.ExtractChannel(0);
                        Width = videoCapture.FrameWidth;
                        Height = videoCapture.FrameHeight;
                        // Rates of at least one frame per second are rounded, so 29.97 becomes 30.
                        // Slower rates are stored as the negated, rounded seconds per frame, so
                        // 0.5 fps gives -2.
                        if (videoCapture.Fps >= 1)
                        {
                            FPS = (int)(videoCapture.Fps + 0.5);
                        }
                        else
                        {
                            FPS = -(int)(1 / videoCapture.Fps + 0.5);
                        }
                        // len_delta is FrameCount minus the position the backend reports after a
                        // seek to FrameCount, plus one when that position passes the check below.
                        // It is measured on the first file only but subtracted from every file's
                        // count.
                        int len_delta = 0;
                        if(videoURLs[0].EndsWith(".mov", StringComparison.OrdinalIgnoreCase))
                        {
                            videoCapture.PosFrames = videoCapture.FrameCount;
                            len_delta = videoCapture.FrameCount - videoCapture.PosFrames;
                            if(videoCapture.PosFrames > 1 && videoCapture.PosFrames % (FPS * 60) == 1)
                            {
                                len_delta++;
                            }
                        }
                        videoCapture.PosFrames = 0;

                        // Each video starts with an empty WeakReference; the capture opened here
                        // is disposed when the using block ends, and the indexer opens its own.
                        weakVideos.Add(new WeakReference<VideoCapture>(null));
                        // CoverageDict holds each video's exclusive end index in the merged
                        // sequence; files of 100, 250 and 100 usable frames give 100, 350, 450.
                        coverageDict.Add(videoCapture.FrameCount - len_delta);
                        LookupUnit = videoCapture.FrameCount - len_delta;
                        List<int> videoLookupDict = new List<int>();
                        VideoLookupDict = videoLookupDict;

                        // Every later file must open and match the first file's width and height;
                        // any mismatch throws ArgumentException before the object is usable.
                        for (int i = 1; i < videoURLs.Count; i++)
                        {
                            using (var vd = new VideoCapture(videoURLs[i], VideoCaptureAPIs.FFMPEG))
                            {
                                if (vd.IsOpened() == false)
                                {
                                    throw new ArgumentException("Video Open Failed: " + videoURLs[i]);
                                }
                                if (vd.FrameWidth != Width)
                                {
                                    throw new ArgumentException("Inconsistent Frame Size");
                                }
                                if (vd.FrameHeight != Height)
                                {
                                    throw new ArgumentException("Inconsistent Frame Size");
                                }
                                weakVideos.Add(new WeakReference<VideoCapture>(null));
                                coverageDict.Add(coverageDict[coverageDict.Count - 1] + vd.FrameCount - len_delta);
                            }
                        }
                        // Steps through the merged range by LookupUnit and records the video
                        // holding each bucket start. When a start lies past the current video's
                        // end, j advances and i is stepped back so the same start is retried. With
                        // coverage 100, 350, 450 and unit 100 the table becomes 0, 1, 1, 1, 2.
                        int j = 0;
                        for (long i = 0; i < TotalFrameCount; i += LookupUnit)
                        {
                            if (j < coverageDict.Count && i < coverageDict[j])
                            {
                                videoLookupDict.Add(j);
                            }
                            else
                            {
                                j++;
                                i -= LookupUnit;
                            }
                        }
                    }
                }
            }
        }

        public int NVideos
        {
            get { return VideoURLs.Count; }
        }

        /// <summary>
        /// Starts one extraction task per file so they run concurrently, then waits in file order,
        /// so phases arrive grouped by file. Each phase's T0 is shifted by CoverageDict[i - 1], the
        /// cumulative count before video i (0 for the first). A faulted task rethrows from Wait, leaving phases of
        /// earlier files already added.
        /// </summary>
        public void GetSampleDefinitions(ICollection<SampleFlowPhase> dumpContainer)
        {
            List<Task<List<SampleFlowPhase>>> tasks = new List<Task<List<SampleFlowPhase>>>();
            for (int i = 0; i < VideoURLs.Count; i++)
            {
                tasks.Add(FlowDefinitionExtractor.GetVideoDefinition(VideoURLs[i]));
            }
            for (int i = 0; i < VideoURLs.Count; i++)
            {
                tasks[i].Wait();
                foreach (var sfp in tasks[i].Result)
                {
                    sfp.T0 += i > 0 ? CoverageDict[i - 1] : 0;
                    dumpContainer.Add(sfp);
                }
            }
        }

        /// <summary>
        /// Each weak handle is also the lock object that serializes seek and read on its video.
        /// </summary>
        IReadOnlyList<WeakReference<VideoCapture>> WeakVideos { get; set; }

        public IReadOnlyList<string> VideoURLs { get; private set; }

        public IReadOnlyList<int> CoverageDict { get; private set; }

        int LookupUnit { get; set; }

        IReadOnlyList<int> VideoLookupDict { get; set; }
        
        /// <summary>
        /// Returns 0 for an empty list without touching CoverageDict, which is never assigned in
        /// that case.
        /// </summary>
        public long NFrames
        {
            get
            {
                if(VideoURLs.Count == 0)
                {
                    return 0;
                }
                return CoverageDict[CoverageDict.Count - 1];
            }
        }

        /// <summary>
        /// Same value as NFrames; the constructor's lookup loop reads it only after CoverageDict is
        /// complete.
        /// </summary>
        public long TotalFrameCount
        {
            get
            {
                if (VideoURLs.Count == 0)
                {
                    return 0;
                }
                return CoverageDict[CoverageDict.Count - 1];
            }
        }

        public bool IsEmpty
        {
            get
            {
                return VideoURLs.Count == 0;
            }
        }

        public Mat this[long index]
        {
            // Index 320 with coverage 100, 350, 450 falls in bucket 3, which maps to video 1.
            // CoverageDict[1] is 350 and exceeds 320, so the search stops with start 100 and local
            // position 220. The while loop covers buckets that straddle a video boundary.
            get
            {
                int reqNum = VideoLookupDict[(int)(index / LookupUnit)];
                while (CoverageDict[reqNum] <= index)
                {
                    reqNum++;
                }
                long start = 0;
                if (reqNum > 0)
                {
                    start = CoverageDict[reqNum - 1];
                }
                long pos = index - start;
                // The lock keeps another thread from moving the position between seek and read. A
                // capture that was collected, disposed or closed is reopened.
                lock (WeakVideos[reqNum])
                {
                    VideoCapture vd = null;
                    if(!WeakVideos[reqNum].TryGetTarget(out vd))
                    {
                        vd = new VideoCapture(VideoURLs[reqNum], VideoCaptureAPIs.FFMPEG);
                        WeakVideos[reqNum].SetTarget(vd);
                    }
                    if (vd.IsDisposed || !vd.IsOpened())
                    {
                        vd = new VideoCapture(VideoURLs[reqNum], VideoCaptureAPIs.FFMPEG);
                        WeakVideos[reqNum].SetTarget(vd);
                    }
                    // Seeks only when needed, so consecutive frames of one video are read without
                    // repositioning.
                    if (vd.PosFrames != pos)
                    {
                        vd.PosFrames = (int)(pos);
                    }
                    // Every call returns a new Mat that the caller owns; a failed read throws
                    // instead of returning an empty frame.
                    Mat frame = new Mat();
                    if (vd.Read(frame))
                    {
                        return frame;
                    }
                    else
                    {
                        throw new InvalidOperationException("VideoOperationFailed");
                    }
                }
            }
        }

        /// <summary>
        /// Always reports 1; assignments are discarded.
        /// </summary>
        public float HWRatioIdeal
        {
            get => 1f;
            private set
            {
            }
        }
    }
}
