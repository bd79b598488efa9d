/*
 * Decodes video with FFmpeg and serves frames by presentation timestamp as single-channel OpenCV
 * images. The class owns native format, codec, packet, frame and IO-buffer pointers. RetriveFrame
 * moves the decoder on by one frame. The indexer steps forward, or seeks back, until the current
 * frame's pts matches the request. Dispose frees every pointer.
 */
using FFmpeg.AutoGen;
using OpenCvSharp;
using System;
using System.IO;
namespace WeltaDor
{
    public unsafe class FfmpegVideoDecoder : IDisposable
    {
        private Stream dataStream;
        /// <summary>
        /// Runs before the type is first used, so the native library path is set before any ffmpeg
        /// call.
        /// </summary>
        static FfmpegVideoDecoder()
        {
            FFmpegHelper.AutoLocate();
        }

        private Int32 VideoStreamIndex = -1;

        private void* pIOBuffer;
        private AVIOContext* pIOContext;
        private AVCodec* pCodec;
        private AVCodecContext* pCodecContext;
        private AVFormatContext* pFormatContext;
        private AVPacket* pPacket;
        private AVFrame* pFrame;
        private bool inited = false;
        Int32 previousPts = -1;
        public FfmpegVideoDecoder()
        {

        }




        
        /// <summary>
        /// Read more frame until next frame is reached, upon loop end pFrame will be filled with the appropriate data
        /// </summary>
        private void RetriveFrame()
        {
            // Each pass releases the previous packet and frame buffers before the structs are
            // reused. Packets of other streams are skipped. The decoder may need several packets
            // before it yields a frame. EAGAIN means it wants more input, so the loop reads again.
            // Any other negative code throws, including end of file from av_read_frame.
            while (true)
            {
                ffmpeg.av_packet_unref(pPacket);//Clean up temp data buffer 
                ffmpeg.av_frame_unref(pFrame);

                ffmpeg.av_read_frame(pFormatContext, pPacket).ThrowExceptionIfError();
                if (pPacket->stream_index != VideoStreamIndex) continue;
                ffmpeg.avcodec_send_packet(pCodecContext, pPacket).ThrowExceptionIfError();

                var tempResult = ffmpeg.avcodec_receive_frame(pCodecContext, pFrame);
                if (tempResult == 0)
                {//Packet succesfully read: Break
                    return;
                }
                else if (tempResult != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    tempResult.ThrowExceptionIfError();
                }

            }
        }

        /// <summary>
        /// The returned Mat points at pFrame's first plane without copying. Its pixels are valid
        /// only until the next call moves the decoder on, so copy the Mat to keep it.
        /// </summary>
        public Mat this[long targetPts]
        {
            get
            {
                while (true)
                {
                    // Frames come in increasing pts, so a current frame past the target means the
                    // target was passed. The stream is then seeked back to timestamp 0, the
                    // decoder's buffered frames are dropped, and it is decoded forward again.
                    // Example: at pts 10 with pts 4 requested, it seeks, then calls RetriveFrame
                    // until pts 4 comes up.
                    if (pFrame->pts >= targetPts)
                    {
                        if (pFrame->pts == targetPts)
                        {
                            return Mat.FromPixelData(pFrame->width, pFrame->height, MatType.CV_8UC1, (IntPtr)pFrame->data[0]);
                        }
                        else if (pFrame->pts > targetPts)
                        {
                            ffmpeg.av_seek_frame(pFormatContext, VideoStreamIndex, 0, 1).ThrowExceptionIfError();
                            ffmpeg.avcodec_flush_buffers(pCodecContext);
                        }
                    }
                    RetriveFrame();
                }
            }
        }


        /// <summary>
        /// Release all manage pointers. Decoder cannot be used after this
        /// </summary>
        public void Dispose()
        {
            ffmpeg.avcodec_close(pCodecContext);
            fixed (AVCodecContext** ppCodecContext = &pCodecContext)
            {
                ffmpeg.avcodec_free_context(ppCodecContext);
            }
            fixed (AVFormatContext** ppFormatContext = &pFormatContext)
            {
                ffmpeg.avformat_close_input(ppFormatContext);
            }
            // A custom IO context may have replaced its buffer, so the one it holds now is freed.
            if (pIOContext != null) pIOBuffer = pIOContext->buffer;
            ffmpeg.av_free(pIOBuffer);
            fixed (AVIOContext** ppIOContext = &pIOContext)
            {
                ffmpeg.avio_context_free(ppIOContext);
            }
            fixed (AVFrame** ppFrame = &pFrame)
            {
                ffmpeg.av_frame_free(ppFrame);
            }
            fixed (AVPacket** ppPacket = &pPacket)
            {
                ffmpeg.av_packet_free(ppPacket);
            }
        }
    }
}
