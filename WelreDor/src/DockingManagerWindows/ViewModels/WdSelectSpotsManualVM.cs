/*
 * Backs a dialog for ticking spots by hand: Spots holds the listed names, the search command
 * narrows them through a collection view filter, and confirm closes the dialog with true only when
 * at least one item is checked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace WelreDor.DockingManagerWindows.ViewModels
{
    public partial class WdSelectSpotsManualVM : ObservableObject
    {
        [ObservableProperty]
        public ObservableCollection<string> spots = new ObservableCollection<string>();
        // 用于搜索筛选的集合
        public CollectionViewSource SpotGroupViewSource { get; private set; } = new CollectionViewSource();

        [ObservableProperty]
        public ObservableCollection<object> spotsCheckedItems = new ObservableCollection<object>();

        private FilterEventHandler spotFilterHandler;

        public WdSelectSpotsManualVM() { }

        [RelayCommand]
        private void SearchSpots(string text) 
        {
            // Each search replaces the filter handler on the view source; an empty or null
            // text accepts every item, otherwise an item must contain the text, matched
            // case-sensitively.
            if (spotFilterHandler != null)
            {
                SpotGroupViewSource.Filter -= spotFilterHandler;
            }
            spotFilterHandler = (s, e) =>
            {
                var spotItem = e.Item as string;
                if (string.IsNullOrEmpty(text) == true)
                {
                    e.Accepted = true;
                }
                else
                {
                    e.Accepted = spotItem.Contains(text);
                }
            };
            SpotGroupViewSource.Filter += spotFilterHandler;

            // Spots is emptied and refilled from the items the view lets through.
            Spots.Clear();
            foreach (var item in SpotGroupViewSource.View)
            {
                Spots.Add(item as string);
            }
        }

        [RelayCommand]
        public void Confirm(WdSelectSpotsManual wd)
        {
            if (SpotsCheckedItems.Count > 0)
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
