/*
 * Exports the experiment as a Word report once a dialog has gathered the selection settings.
 * "Percentage" mode asks for a flow phase and a percentage, and "Select" mode asks the user to
 * tick spot names. The choices are stored on the model before GenerateReport is called with the
 * chosen path and mode. Cancelling either dialog shows a message and ends the export.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using System.Windows;

namespace WelreDor;

/// <summary>
/// sample spot data model this script for export the report
/// </summary>
public partial class SPRiExperimentDataModel : ObservableObject
{
    [RelayCommand]
    public void ExportWordReport(string mode)
    {
        var sps = experimentData.SampleSpots;
        var phases = SampleFlowPhases;


        // Only spots the user marked valid are kept, one group per name; the group keys become the
        // list offered in "Select" mode.
        var groups = sps.Where(s => s.UserMarkValid).GroupBy(s => s.Name).ToList();
        if (mode == "Percentage")
        {

            var wind = new DockingManagerWindows.WdSelectSpotByPercentage(phases.ToList());

            if (wind.ShowDialog() is true)
            {
                var vm = wind.DataContext as DockingManagerWindows.ViewModels.WdSelectSpotByPercentageVM;
                if (vm != null)
                {
                    // The dialog's phase list entries are name, a space and concentration, so the chosen
                    // phase is found by rebuilding that same string.
                    selectedPhase = phases.Where(it => it.Name + " " + it.ConcentrationAnyType == vm.PhaseNames[vm.SelectIndex]).First();
                    percentage = vm.Percentage;
                }
            }
            else
            {
                MessageBox.Show("Export failed, incorrect parameter settings");
                return;
            }

        }
        else if (mode == "Select")
        {

            var wind = new DockingManagerWindows.WdSelectSpotsManual(groups.Select(it => it.Key).ToList());

            if (wind.ShowDialog() is true)
            {
                var vm = wind.DataContext as DockingManagerWindows.ViewModels.WdSelectSpotsManualVM;
                // If the dialog's DataContext is not this view model, the fields keep their
                // earlier values.
                if (vm != null)
                {
                    this.spotsNames = vm.SpotsCheckedItems.Select(it => it.ToString()).ToList();
                }
            }
            else
            {
                MessageBox.Show("Export failed, incorrect parameter settings");
                return;
            }
        }

        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "*.doc|*.doc;*.docx"
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            // Any other mode string skips both dialogs and goes straight to saving.
            this.GenerateReport(saveFileDialog.FileName, mode, true);
        }
    }
}
