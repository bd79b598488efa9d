/*
 * Dialog window for kinetics thresholds, centered on its owner; a view model built from the step
 * string supplies its fields and OK result.
 */
using System.Windows;

namespace WelreDor
{
    /// <summary>
    /// Interaction logic for KineticsSettings.xaml
    /// </summary>
    public partial class KineticsSettings : Window
    {
        public KineticsSettings(string? step = "three")
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DataContext = new KineticsSettingsViewModel(step, this);
        }
    }
}
