/*
 * Frame-by-frame video encoder; FfmpegVideoEncoder implements it for FFmpeg frames. Nothing calls
 * through the interface, so it declares no members.
 */
namespace WeltaDor
{
    public interface IVideoEncoder<T>
    {
    }
}
