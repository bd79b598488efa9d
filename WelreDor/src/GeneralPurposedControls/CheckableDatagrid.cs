/*
 * Adds a checkbox to every row header of a DataGrid and keeps the checked data items in the
 * bindable CheckedItems collection. A dictionary maps each loaded row's item to its checkbox: rows
 * add entries while loading and drop them while unloading. Items already in CheckedItems get their
 * box ticked when their row loads, and a user click on one box is applied to every selected row as
 * well.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
namespace WelreDor.GeneralPurposedControls;
public partial class CheckableDatagrid : DataGrid
{
    public static readonly DependencyProperty CheckedItemsProperty =
    DependencyProperty.Register(
    "CheckedItems",
    typeof(ObservableCollection<object>),
    typeof(CheckableDatagrid),
    new PropertyMetadata(new ObservableCollection<object>()));
    [System.ComponentModel.Category("Appearance")]
    [System.ComponentModel.Bindable(true)]
    public ObservableCollection<object> CheckedItems
    {
        get { return (ObservableCollection<object>)GetValue(CheckedItemsProperty); }
        set { SetValue(CheckedItemsProperty, value); }
    }
    /// <summary>
    /// Holds only rows that currently exist, so items whose rows are unloaded have no entry.
    /// </summary>
    readonly Dictionary<object, CheckBox> boxes = new();
    public CheckableDatagrid()
    {
        boxes.Clear();
        CanUserAddRows = false;
        CheckedItems = new ObservableCollection<object>();
        this.LoadingRow += (s, e) =>
        {
            CheckBox ckbox = new() { IsChecked = false, Width = 18, Margin = new Thickness(8, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            ckbox.Click += CheckBoxCheckedHandle;
            // A second row for an item that already owns a box is collapsed, so a duplicate item
            // shows once.
            if (boxes.ContainsKey(e.Row.Item))
                e.Row.Visibility = Visibility.Collapsed;
            else
            {
                boxes.Add(e.Row.Item, ckbox);
                e.Row.Header = ckbox;
                // Boxes start unchecked, so toggling here ticks them; setting IsChecked in code
                // raises no Click, so CheckedItems is not added to twice.
                if (s is CheckableDatagrid cg && cg.CheckedItems.Contains(e.Row.Item))
                    ToogleSelection(e.Row.Item);
            }
        };
        this.UnloadingRow += (s, e) =>
        {
            if (boxes.TryGetValue(e.Row.Item, out var owned) && ReferenceEquals(e.Row.Header, owned))
                boxes.Remove(e.Row.Item);
        };
    }
    private void CheckBoxCheckedHandle(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cBox)
        {
            if (cBox.IsChecked == true)
            {
                if (CheckedItems == null)
                    CheckedItems = new ObservableCollection<object>();
                CheckedItems.Add(cBox.DataContext);
                // Example: with rows A, B and C selected, checking A adds A, then ticks and adds B
                // and C; A is skipped because its box is already checked.
                foreach (var item in this.SelectedItems)
                {
                    // A selected item whose row is unloaded has no box; it is added here and its
                    // box is ticked when its row loads again.
                    if (!boxes.TryGetValue(item, out var box))
                    {
                        if (!CheckedItems.Contains(item))
                            CheckedItems.Add(item);
                    }
                    else if (box.IsChecked != true)
                    {
                        box.IsChecked = true;
                        CheckedItems.Add(item);
                    }
                }
            }
            else
            {
                CheckedItems.Remove(cBox.DataContext);
                foreach (var item in this.SelectedItems)
                {
                    if (!boxes.TryGetValue(item, out var box))
                        CheckedItems.Remove(item);
                    else if (box.IsChecked == true)
                    {
                        box.IsChecked = false;
                        CheckedItems.Remove(item);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Only the box is flipped, not CheckedItems; Dispatcher.Invoke lets the generated
    /// ToogleSelectionCommand be called from other threads, and items without a loaded row are
    /// ignored.
    /// </summary>
    [RelayCommand]
    public void ToogleSelection(object item)
    {
        Dispatcher.Invoke(() =>
        {
            if (boxes.TryGetValue(item, out var cBox))
                cBox.IsChecked = !cBox.IsChecked;
        });
    }
}
