/*
 * View of CompareVM: the experiments, spot groups and phases to check, and the bar chart that
 * Generate builds. Generate assigns a new Plot before it adds the bars, so the plot control takes
 * the new Plot at once and draws it once the command has finished.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WelreDor.DockingManagerUserControls
{
    public partial class CompareControl : UserControl
    {
        public CompareControl()
        {
            InitializeComponent();
        }

        private void WpfPlot_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is ScottPlot.WPF.WpfPlot wpfPlot && e.NewValue is ScottPlot.Plot plot)
            {
                wpfPlot.Reset(plot);
                Dispatcher.BeginInvoke(new Action(wpfPlot.Refresh));
            }
        }
    }
}
