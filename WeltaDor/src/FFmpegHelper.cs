/*
 * Shared FFmpeg helpers: finding the native libraries through the Path variable, and turning
 * negative FFmpeg return codes into exceptions with readable messages.
 */
using FFmpeg.AutoGen;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
namespace WeltaDor
{
    public static class FFmpegHelper
    {

        /// <summary>
        /// Set Ffmpeg Global Variable to a path if it contains ffmpeg
        /// </summary>
        public static void AutoLocate()
        {
            // Takes the first Path entry that contains the text ffmpeg as a case-sensitive
            // substring. If no entry matches, RootPath is left unchanged.
            foreach (var item in Environment.GetEnvironmentVariable("Path").Split(';'))
            {
                if (item.Contains("ffmpeg"))
                {
                    FFmpeg.AutoGen.ffmpeg.RootPath = item;
                    break;
                }
            }
        }

        /// <summary>
        /// A centralized helper functor in FFmpeg to output error code message in a consistent matter
        /// </summary>
        /// <param name="error">Error Code from Ffmpeg</param>
        /// <returns>Processed String</returns>
        public static unsafe string av_strerror(int error)
        {
            // FFmpeg writes a null-terminated message into the 1024-byte stack buffer, and
            // PtrToStringAnsi reads up to that terminator.
            var bufferSize = 1024;
            var buffer = stackalloc byte[bufferSize];
            ffmpeg.av_strerror(error, buffer, (ulong)bufferSize);
            return Marshal.PtrToStringAnsi((IntPtr)buffer);
        }

        /// <summary>
        /// A syntax sugar to throw exception on error codes from Ffmpeg, while thrown no error code will be produced. If a value >=0 returned, error exception is not thrown.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        /// <exception cref="ApplicationException">Exception throw with av_strerror extension</exception>
        public static int ThrowExceptionIfError(this int error)
        {
            // FFmpeg reports failures as negative codes, so non-negative results such as byte
            // counts pass through. This lets calls be chained as
            // ffmpeg.f(...).ThrowExceptionIfError().
            if (error < 0) throw new ApplicationException(av_strerror(error));
            return error;
        }
    }
}
