// Stand-in for ScottPlot.WPF (ScottPlot.WPF.WpfPlot and WpfPlotGL), written from this repo's callers, on ScottPlot 5.1.59.
namespace ScottPlot.WPF
{
    /// <summary>The plot control used in XAML and code.</summary>
    public class WpfPlot : WpfPlotBase
    {
    }

    /// <summary>
    /// The OpenGL variant of the plot control. Here it draws like WpfPlot, on the CPU, which gives
    /// the same picture.
    /// </summary>
    public class WpfPlotGL : WpfPlotBase
    {
    }
}
