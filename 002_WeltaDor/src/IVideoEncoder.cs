/*
 * Frame-by-frame video encoder; FfmpegVideoEncoder implements it for FFmpeg frames.
 */
using System;

namespace WeltaDor
{
    public interface IVideoEncoder<T> : IDisposable
    {
        long FrameCounter { get; }

        void Init();

        long EncodeFrame(ref T frame);

        T EmptyFrame();
    }
}
