/*
 * Backs a dialog that picks a phase by index and a percentage, closing it with a result that tells
 * whether the percentage is usable.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;

namespace WelreDor.DockingManagerWindows.ViewModels
{
    public partial class WdSelectSpotByPercentageVM : ObservableObject
    {
        [ObservableProperty]
        public List<string> phaseNames;
        [ObservableProperty]
        public double percentage;
        [ObservableProperty]
        public int selectIndex;

        public WdSelectSpotByPercentageVM() { }

        [RelayCommand]
        public void Confirm(WdSelectSpotByPercentage wd) 
        {
            // Zero or a negative value, such as -5, closes the dialog with false.
            if (Percentage > 0)
            {
                wd.DialogResult = true;
            }
            else
            {
                wd.DialogResult = false;
            }
        }

    }
}
