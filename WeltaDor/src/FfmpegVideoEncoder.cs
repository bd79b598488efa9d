/*
 * Encodes raw frames into a video file with FFmpeg, under a per-instance lock. Every public entry
 * point calls InitNoLock inside that lock before touching the native contexts. EmptyFrame hands
 * out a frame template that matches the encoder's pixel format. The caller points its planes at
 * real pixels and passes it to EncodeFrame, which stamps the next pts, sends the frame and writes
 * any packet the encoder releases. Dispose writes the container trailer and frees the native
 * objects.
 */
using FFmpeg.AutoGen;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
namespace WeltaDor
{
    /// <summary>
    /// A Video File Encoder, Which is capable of taking Scottplot's framebuffer as input
    /// </summary>
    public unsafe partial class FfmpegVideoEncoder : IVideoEncoder<AVFrame>, IDisposable
    {
        /// <summary>
        /// Copied into every frame that EmptyFrame builds.
        /// </summary>
        protected AVRational timeBase;
        protected AVCodec* pCodec;
        protected AVCodecContext* pCodecContext;
        protected AVFormatContext* pFormatContext;
        protected AVStream* pStream;
        protected AVPacket* pPacket;

        /// <summary>
        /// FrameIndex of last decoded Video Buffer (-1 if no frame was decoded);
        /// </summary>
        protected long frameCounter;

        protected AVPixelFormat pix_fmt;
        /// <summary>
        /// Placeholder pointer placed in every plane of an EmptyFrame result. Callers overwrite the
        /// planes they use. It is released with Marshal.FreeHGlobal on dispose.
        /// </summary>
        protected byte* pDummyData;
        private bool inited = false;
        /// <summary>
        /// EncodeFrame uses the current value as the pts of the frame it is given, then increments
        /// it whether or not a packet comes out. It therefore equals the number of frames
        /// submitted.
        /// </summary>
        public long FrameCounter { get => Interlocked.Read(ref frameCounter); }

        public FileInfo VideoFile { get; init; }
        /// <summary>
        /// Set only at construction or in an object initializer. FrameSize fixes the dimensions and
        /// strides of every EmptyFrame result.
        /// </summary>
        public Size FrameSize { get; init; }
        public AVPixelFormat PixelFormat { get; init; }

        /// <summary>
        /// Initialize encoder REGARDLESS of whether it is used or not. Everythings are succeccfully locked upon calling this method.
        /// </summary>
        public void Init()
        {
            lock (this)
            {
                InitNoLock();
            }
        }

        /// <summary>
        /// Frame Per Second
        /// </summary>
        public int Fps { get; init; } = 1;

        /// <summary>
        /// If enabled then encoding will be done in GPU.
        /// If GPU encoding cannot be enabled, an exception will be thrown
        /// Setting true will automatically override any hardware encoder settings to its GPU counter parts
        /// </summary>
        public bool ForceGPUEncoding { get; init; } = true;
        /// <summary>
        /// Encoder Name, Dafaults to hevc_nvenc
        /// Note: Use of Encoder Name is best ensured to be lowercase for bigger comfortability accross systems
        /// </summary>
        public string EncoderName { get; init; } = "hevc_nvenc";


        /// <summary>
        /// Encoder Quality Preset, good for loseless compressinos. Supported Paramerers: 
        /// "ultrafast",
        /// "veryfast",
        /// "faster",
        /// "fast",
        /// "medium",
        /// "slow",
        /// "slower",
        /// "veryslow",
        /// "placebo"
        /// For Nvidia GPU Video Encoders please use llhq, hq, bd, ll, llhp, hp, lossless, lossless_HP
        /// Defaults to loseless
        /// </summary>
        public string QualityPreset { get; init; } = "lossless";


        /// <summary>
        /// Encode Nex Frame
        /// </summary>
        /// <param name="frameIndex">Row-first frame data ONLY OF SAME WIDTH AND HEIGHT AFTER INIT. Do not enter frame with different dimension</param>
        /// <returns>The video buffer frame index upon succesful encoding, Negation of the index of will be returned instead if append frame upon previous frame is detected after one pass</returns>
        public long EncodeFrame(ref AVFrame frame)
        {
            // The lock keeps pts assignment, sending and receiving together, so concurrent callers
            // cannot interleave their frames with each other's packets.
            lock (this)
            {
                InitNoLock();

                frame.pts = frameCounter;

                fixed (AVFrame* pFrame = &frame)
                {
                    // set picture data to pFrame
                    var sendResult = ffmpeg.avcodec_send_frame(pCodecContext, pFrame);
                    if (sendResult < 0) throw new InvalidOperationException("avcodec_send_frame failed: " + sendResult);
                }

                // Clean up temp data buffer 
                ffmpeg.av_packet_unref(pPacket);

                // The previous packet is unreferenced first. Encoders can hold frames back for
                // reordering or lookahead, so the packet received here may belong to an earlier
                // frame, or there may be none yet (EAGAIN). The packet's pts, not frameCounter,
                // identifies which frame was written. Example: submitting frame 5 may return the
                // packet for frame 2.
                var tempResult = ffmpeg.avcodec_receive_packet(pCodecContext, pPacket); //dump packet and retrive pts

                var currentPts = pPacket->pts; //store pts
                // Each packet is marked as lasting one tick of its time base.
                pPacket->duration = 1;
                Interlocked.Increment(ref frameCounter);

                // A negative result tells callers that nothing was written on this call.
                // SelfClosingFfmpegVideoEncoder treats only positive results as written frames.
                if (tempResult == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    return -currentPts; // no packets were extracted due to EAGAIN; 
                }

                // Interleaved writing lets the muxer buffer packets and order them by timestamp
                // before they reach the output.
                var writeResult = ffmpeg.av_interleaved_write_frame(pFormatContext, pPacket);//outputs to resultant pIOContext. this parameter was set in init
                if (writeResult < 0) throw new InvalidOperationException("av_interleaved_write_frame failed: " + writeResult);

                // Write any further packets the encoder has ready.
                while (ffmpeg.avcodec_receive_packet(pCodecContext, pPacket) == 0)
                {
                    // Only the last pts is returned, so each earlier one is reported here.
                    OnPacketWritten(currentPts);
                    currentPts = pPacket->pts;
                    pPacket->duration = 1;
                    writeResult = ffmpeg.av_interleaved_write_frame(pFormatContext, pPacket);
                    if (writeResult < 0) throw new InvalidOperationException("av_interleaved_write_frame failed: " + writeResult);
                }

                return currentPts;
            }
        }

        /// <summary>
        /// Called by EncodeFrame for each written packet whose pts it does not return.
        /// </summary>
        protected virtual void OnPacketWritten(long pts) { }

        /// <summary>
        /// Dumping a Empty Frame for Video Encoding. EXCLUDING ACTUAL AVFRAME POINTLESS MAKING FRAMES OUTSIDE ENCODING FUNCTION
        /// Charateristics of Encoding Frame is unknown to outer space before dump, MAKE SURE TO USE MATCHING DUMPED FRAME INSTER ENCODING
        /// </summary>
        /// <see cref="EncodeFrame(ref AVFrame)"</returns>
        public AVFrame EmptyFrame()
        {
            // Returned by value. Only width, height, time base, format, strides and picture type
            // are filled in, and every data pointer starts at pDummyData. The caller must point
            // the planes at real pixels before encoding.
            AVFrame toEncode;
            lock (this)
            {

                InitNoLock();
                toEncode = new AVFrame()
                {
                    width = FrameSize.Width,
                    height = FrameSize.Height,
                    time_base = timeBase,
                    pict_type = AVPictureType.AV_PICTURE_TYPE_NONE,//Predefind Picture Type
                    format = (int)pix_fmt,
                    data = { [0] = pDummyData, [1] = pDummyData, [2] = pDummyData, [3] = pDummyData, [4] = pDummyData, [5] = pDummyData, [6] = pDummyData, [7] = pDummyData }
                };
                // Strides follow each format's plane layout. For a width of 1920, YUV420P gives
                // 1920, 960 and 960 bytes, because its chroma is halved. GBRP and YUV444P give
                // 1920 for all three planes, and their 16-bit variants give 3840 each. Any format
                // not listed throws ArgumentException.
                switch (pix_fmt)
                {
                    case AVPixelFormat.AV_PIX_FMT_YUV420P: { toEncode.linesize = new int_array8() { [0] = FrameSize.Width, [1] = FrameSize.Width / 2, [2] = FrameSize.Width / 2 }; break; }//Stride, number of bytes for a row
                    case AVPixelFormat.AV_PIX_FMT_P016LE: { toEncode.linesize = new int_array8() { [0] = FrameSize.Width * 2, [1] = FrameSize.Width, [2] = FrameSize.Width }; break; }//Stride, number of bytes for a row
                    case AVPixelFormat.AV_PIX_FMT_YUV444P:
                    case AVPixelFormat.AV_PIX_FMT_GBRP: { toEncode.linesize = new int_array8() { [0] = FrameSize.Width, [1] = FrameSize.Width, [2] = FrameSize.Width }; break; }//Stride, number of bytes for a row
                    case AVPixelFormat.AV_PIX_FMT_YUV444P16LE:
                    case AVPixelFormat.AV_PIX_FMT_GBRP16LE: { toEncode.linesize = new int_array8() { [0] = FrameSize.Width * 2, [1] = FrameSize.Width * 2, [2] = FrameSize.Width * 2 }; break; }
                    default: throw new ArgumentException("Pixle Format Not Implemented");
                };

            }
            return toEncode;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Teardown runs only when every native object exists, so disposing an encoder that
                // was never initialised frees nothing. The packet is freed first. The trailer is
                // then written before the IO context is closed, so the container is finished while
                // its output is still open.
                if (pStream != null && pFormatContext != null && pPacket != null && pCodecContext != null && pDummyData != null)
                {
                    pStream->duration = frameCounter - 100; //some dummy number
                    pFormatContext->duration = pStream->duration;
                    // Flush frames the encoder still holds and write their packets.
                    ffmpeg.avcodec_send_frame(pCodecContext, null);
                    while (ffmpeg.avcodec_receive_packet(pCodecContext, pPacket) == 0)
                    {
                        pPacket->duration = 1;
                        ffmpeg.av_interleaved_write_frame(pFormatContext, pPacket);
                    }
                    fixed (AVPacket** ppPacket = &pPacket)
                    {
                        ffmpeg.av_packet_free(ppPacket);
                    }
                    ffmpeg.av_write_trailer(pFormatContext);
                    ffmpeg.avio_close(pFormatContext->pb);
                    ffmpeg.avformat_free_context(pFormatContext);
                    ffmpeg.avcodec_close(pCodecContext);
                    ffmpeg.av_free(pCodecContext);
                    Marshal.FreeHGlobal((IntPtr)pDummyData);
                }

                // Set even when nothing was freed, so repeat calls do nothing.
                disposedValue = true;
            }
        }

        /// <summary>
        /// The finalizer and Dispose take the same path, because the disposing flag is never
        /// checked. The native objects are freed either way.
        /// </summary>
        ~FfmpegVideoEncoder()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: false);
        }

        private bool disposedValue = false;
        public void Dispose()
        {
            Dispose(disposing: true);
            // The native objects are already released, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

    }
}
