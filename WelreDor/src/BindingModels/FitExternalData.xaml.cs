/*
 * Redraws the embedded WPF plot whenever its DataContext changes: a new Plot replaces the
 * control's plot, while an unchanged context only triggers a refresh.
 */
using ScottPlot.WPF;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations.Schema;
using System.Windows;
using System.Windows.Controls;

namespace WelreDor.BindingModels;

/// <summary>
/// FitExternalData.xaml 的交互逻辑
/// </summary>
public partial class FitExternalData : UserControl
{
    public FitExternalData()
    {
        InitializeComponent();
    }

    private void WpfPlotGL_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is WpfPlotBase control)
        {
            if (e.OldValue == e.NewValue)
            {
                control.Refresh();
                return;
            }

            // Contexts that are not a Plot, including null, leave the current plot as it is.
            if (e.NewValue is ScottPlot.Plot plt)
            {
                control.Reset(plt);
                control.Refresh();
            }
        }
    }
}
