/*
 * Drives a dialog for choosing a spot and a phase to export: the constructor loads both lists, a
 * search command narrows the spot list shown, and the confirm and exit commands close the dialog
 * with a true or false result while SpotsSelectItem and PhaseSelectItem hold the choice.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WelreDor.DockingManagerWindows.ViewModels
{
    public partial class WdExportSelectVM : ObservableObject
    {
        [ObservableProperty]
        List<string> spotsData;

        [ObservableProperty]
        List<string> phaseData;

        [ObservableProperty]
        string spotsSelectItem;

        [ObservableProperty]
        string phaseSelectItem;

        /// <summary>
        /// 从集合重新赋值,即可重新加载数据
        /// </summary>
        private List<string> Spots;

        public WdExportSelectVM(List<string> spots, List<string> phases) 
        {
            Spots = spots;
            SpotsData = Spots;
            PhaseData = phases;
        }

        [RelayCommand]
        private void SearchSpots(string text) 
        {
            // Always filters the full list kept in Spots, so clearing the text restores every
            // spot; an empty string matches all of them.
            SpotsData = Spots.Where(it => it.Contains(text)).ToList();
        }

        [RelayCommand]
        private void Confirm(WdExportSelect wd) 
        {
            wd.DialogResult = true;
        }

        [RelayCommand]
        private void Exit(WdExportSelect wd) 
        {
            wd.DialogResult = false;
        }
    }
}
