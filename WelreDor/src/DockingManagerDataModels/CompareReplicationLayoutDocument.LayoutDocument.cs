using AvalonDock.Layout;

namespace WelreDor.DockingManagerDataModels
{
    public partial class CompareReplicationLayoutDocument : LayoutDocument
    {
    }
}
