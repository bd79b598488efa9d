/*
 * Small helpers on curves held as arrays. Tear shifts a curve so that the mean of a window of it
 * becomes zero: curves are "torn" at a baseline window (for example just before an injection) so
 * that curves of different spots start from the same level. ReadToFloatArray fills a float array
 * from the raw little-endian float samples of a curve entry.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WeltaDor
{
    public static class CurveTools
    {
        /// <summary>
        /// Subtracts from every point the mean of the span points starting at index at. For example,
        /// [2, 4, 6, 8] torn at 1 with span 2 has mean 5 and becomes [-3, -1, 1, 3]. A window
        /// reaching past the curve throws IndexOutOfRangeException and leaves the curve as it was;
        /// a span of 0 gives a NaN mean.
        /// </summary>
        public static void Tear(this double[] curve, int at, int span)
        {
            double sum = 0;
            for (int i = 0; i < span; i++)
            {
                sum += curve[at + i];
            }
            var tear = sum / span;
            for (int i = 0; i < curve.Length; i++)
            {
                curve[i] -= tear;
            }
        }

        /// <inheritdoc cref="Tear(double[], int, int)"/>
        public static void Tear(this float[] curve, int at, int span)
        {
            double sum = 0;
            for (int i = 0; i < span; i++)
            {
                sum += curve[at + i];
            }
            var tear = (float)(sum / span);
            for (int i = 0; i < curve.Length; i++)
            {
                curve[i] -= tear;
            }
        }

        /// <summary>
        /// Reads 4-byte little-endian floats, as BinaryWriter writes them, from the stream into the
        /// array until it is full or the stream ends. A stream that ends early leaves the rest of the
        /// array as it was.
        /// </summary>
        public static void ReadToFloatArray(this Stream stream, float[] destination)
        {
            var bytes = MemoryMarshal.AsBytes(destination.AsSpan());
            stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        }
    }
}
