/*
 * A dock tab titled "Model Simulation" whose content is a new BasicBinding view.
 */
using AvalonDock.Layout;
using WelreDor.BindingModels;

namespace WelreDor.DockingManagerDataModels
{
    public class ModelSimulationLayoutDocument : LayoutDocument
    {
        public ModelSimulationLayoutDocument()
        {
            Content = new BasicBinding();
            Title = "Model Simulation";
        }
    }
}
