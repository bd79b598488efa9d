/*
 * A curve source that keeps named metadata entries beside its curves. CPUBasedProcessor
 * implements it over its zip archive; WriteFlowphaseMeta writes through it.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace WeltaDor
{
    public interface IIntergratedProcessor
    {
        void WriteMeta(string entryURL, Action<Stream> writer, CompressionLevel compression = CompressionLevel.Optimal);
    }
}
