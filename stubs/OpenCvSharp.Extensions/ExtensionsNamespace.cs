// Stand-in for OpenCvSharp4.Extensions (namespace OpenCvSharp.Extensions), written from this repo's callers.
// 001 names this namespace in one `using` line (ArraySelectorImage.xaml.cs:11) and calls none of its
// members (no BitmapConverter, ToBitmap, ToMat or ToBitmapSource anywhere in 001 or 003), so the
// stand-in gives it no public member: this internal type only makes the namespace exist.
namespace OpenCvSharp.Extensions
{
    internal static class ExtensionsNamespace
    {
    }
}
