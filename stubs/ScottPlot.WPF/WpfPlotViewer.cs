// Stand-in for ScottPlot.WPF (ScottPlot.WPF.WpfPlotViewer), written from this repo's callers, on ScottPlot 5.1.59.
using System.Windows;

namespace ScottPlot.WPF
{
    /// <summary>A window that shows one plot in a WpfPlot.</summary>
    public class WpfPlotViewer : Window
    {
        public WpfPlotViewer(Plot plot, int width = 600, int height = 400, string title = "")
        {
            Width = width;
            Height = height;
            Title = title;
            var wpfPlot = new WpfPlot();
            wpfPlot.Reset(plot);
            Content = wpfPlot;
        }

        /// <summary>Opens a window showing the plot and returns it.</summary>
        public static WpfPlotViewer Launch(Plot plot, string title = "", int width = 600, int height = 400)
        {
            var viewer = new WpfPlotViewer(plot, width, height, title);
            viewer.Show();
            return viewer;
        }
    }
}
