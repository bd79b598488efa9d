/*
 * A dock tab titled "Fit External Data" whose content is a new FitExternalData view.
 */
using AvalonDock.Layout;
using WelreDor.BindingModels;

namespace WelreDor.DockingManagerDataModels
{
    public class FitExternalDataLayoutDocument : LayoutDocument
    {
        public FitExternalDataLayoutDocument()
        {
            Content = new FitExternalData();
            Title = "Fit External Data";
        }
    }
}
