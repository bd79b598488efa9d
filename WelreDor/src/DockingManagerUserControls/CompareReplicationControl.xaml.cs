/*
 * Hosts the plot grid for comparing replicates; every plot control shares one handler that,
 * whenever its data context becomes a ScottPlot Plot, swaps that plot into the control and redraws
 * it, ignoring other data contexts.
 */
using System.Windows.Controls;

namespace WelreDor.DockingManagerUserControls
{
    /// <summary>
    /// CompareReplicationControl.xaml 的交互逻辑
    /// </summary>
    public partial class CompareReplicationControl : UserControl
    {
        public CompareReplicationControl()
        {
            InitializeComponent();
        }

        private void WpfPlot_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (sender is ScottPlot.WPF.WpfPlot wpfPlot)
            {
                //can also be done in XAML but this approach is more explicit yet still MVVM
                if (wpfPlot.DataContext is ScottPlot.Plot plot)
                {
                    wpfPlot.Reset(plot);
                    wpfPlot.Refresh();
                }
            }
        }
    }
}
