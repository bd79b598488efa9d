/*
 * Shows a ScottPlot chart: whenever a WpfPlot control's DataContext becomes a Plot, the control
 * takes that plot over and redraws it.
 */
using ScottPlot;
using ScottPlot.WPF;
using System.Windows;

namespace WelreDor.DockingManagerWindows
{
    /// <summary>
    /// WdAnalyzeFlowLaminarity.xaml 的交互逻辑
    /// </summary>
    public partial class WdAnalyzeFlowLaminarity : Window
    {
        public WdAnalyzeFlowLaminarity()
        {
            InitializeComponent();
        }
        private void WpfPlot_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other DataContext value leaves the control unchanged.
            if (e.NewValue is Plot plot && sender is WpfPlotBase wpfPlot)
            {
                wpfPlot.Reset(plot);
                wpfPlot.Refresh();
            }
        }
    }
}
