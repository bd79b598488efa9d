// Stand-in for MaterialDesignThemes (namespace MaterialDesignThemes.Wpf.Converters), written from this repo's callers.
// 001 names this namespace in one `using` line (CompareReplicationLayoutDocument.3.cs:15) and uses
// nothing from it, so the stand-in gives it no public member: this internal type only makes the
// namespace exist.
namespace MaterialDesignThemes.Wpf.Converters
{
    internal static class ConvertersNamespace
    {
    }
}
