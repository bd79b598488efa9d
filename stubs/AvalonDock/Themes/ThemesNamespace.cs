// Stand-in for Dirkster.AvalonDock (namespace AvalonDock.Themes), written from this repo's callers.
// 001 names this namespace in one `using` line (SPRiExperimentDataModel.8.cs:8) and uses nothing
// from it, so the stand-in gives it no public member: this internal type only makes the namespace exist.
namespace AvalonDock.Themes
{
    internal static class ThemesNamespace
    {
    }
}
