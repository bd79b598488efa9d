// Stand-in for OpenCvSharp.Blob (namespace OpenCvSharp.Blob, gone from OpenCvSharp 4), written from this repo's callers.
// 001 names this namespace in one `using` line (ArraySelection/ArraySelectorAutoDataModel.cs:19) and
// calls none of its members (no CvBlobs or other blob type anywhere in 001 or 003), so the stand-in
// gives it no public member: this internal type only makes the namespace exist.
namespace OpenCvSharp.Blob
{
    internal static class BlobNamespace
    {
    }
}
