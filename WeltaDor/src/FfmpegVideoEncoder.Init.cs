/*
 * One-time setup of the FFmpeg encoder, run under the instance lock by every public entry point.
 * It picks the encoder by name (its NVIDIA counterpart when GPU encoding is forced), opens a codec
 * context for FrameSize, PixelFormat and Fps with the quality preset, creates the output container
 * for VideoFile (its format chosen from the file extension), writes the container header, and
 * allocates the reusable packet and the placeholder plane buffer that EmptyFrame hands out.
 */
using FFmpeg.AutoGen;
using System;
using System.Runtime.InteropServices;

namespace WeltaDor
{
    public unsafe partial class FfmpegVideoEncoder
    {
        /// <summary>
        /// Does nothing once it has succeeded. Failures throw (ApplicationException with FFmpeg's
        /// message, or NotSupportedException for a missing encoder) and leave the encoder
        /// uninitialised.
        /// </summary>
        private void InitNoLock()
        {
            if (inited) return;

            var encoderName = EncoderName.ToLowerInvariant();
            if (ForceGPUEncoding && !encoderName.EndsWith("_nvenc"))
            {
                // hevc / libx265 become hevc_nvenc, h264 / libx264 become h264_nvenc.
                var named = ffmpeg.avcodec_find_encoder_by_name(encoderName);
                if (named == null) throw new NotSupportedException($"Encoder {EncoderName} is not available");
                encoderName = ffmpeg.avcodec_get_name(named->id) + "_nvenc";
            }
            pCodec = ffmpeg.avcodec_find_encoder_by_name(encoderName);
            if (pCodec == null) throw new NotSupportedException($"Encoder {encoderName} is not available");

            pix_fmt = PixelFormat;
            timeBase = new AVRational { num = 1, den = Fps };

            fixed (AVFormatContext** ppFormatContext = &pFormatContext)
            {
                ffmpeg.avformat_alloc_output_context2(ppFormatContext, null, null, VideoFile.FullName).ThrowExceptionIfError();
            }
            pStream = ffmpeg.avformat_new_stream(pFormatContext, pCodec);
            if (pStream == null) throw new ApplicationException("Could not create the video stream");

            pCodecContext = ffmpeg.avcodec_alloc_context3(pCodec);
            pCodecContext->width = FrameSize.Width;
            pCodecContext->height = FrameSize.Height;
            pCodecContext->time_base = timeBase;
            pCodecContext->framerate = new AVRational { num = Fps, den = 1 };
            pCodecContext->pix_fmt = pix_fmt;
            if ((pFormatContext->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
                pCodecContext->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            // An encoder without this preset keeps its default one.
            ffmpeg.av_opt_set(pCodecContext->priv_data, "preset", QualityPreset, 0);

            ffmpeg.avcodec_open2(pCodecContext, pCodec, null).ThrowExceptionIfError();
            ffmpeg.avcodec_parameters_from_context(pStream->codecpar, pCodecContext).ThrowExceptionIfError();
            pStream->time_base = timeBase;

            ffmpeg.avio_open(&pFormatContext->pb, VideoFile.FullName, ffmpeg.AVIO_FLAG_WRITE).ThrowExceptionIfError();
            ffmpeg.avformat_write_header(pFormatContext, null).ThrowExceptionIfError();

            pPacket = ffmpeg.av_packet_alloc();

            // Large enough for the biggest plane of every format EmptyFrame supports (two bytes
            // per pixel); mid-grey, so unused chroma planes give a neutral colour.
            var dummySize = FrameSize.Width * FrameSize.Height * 2;
            pDummyData = (byte*)Marshal.AllocHGlobal(dummySize);
            new Span<byte>(pDummyData, dummySize).Fill(128);

            inited = true;
        }
    }
}
