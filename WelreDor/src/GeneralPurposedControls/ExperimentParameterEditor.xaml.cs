/*
 * Loads a user control's layout defined in XAML; it has no logic of its own.
 */
using System.Windows.Controls;

namespace WelreDor.GeneralPurposedControls;

/// <summary>
/// ExperimentParameterEditor.xaml 的交互逻辑
/// </summary>
public partial class ExperimentParameterEditor : UserControl
{
    public ExperimentParameterEditor()
    {
        InitializeComponent();
    }
}
