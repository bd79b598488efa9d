/*
 * Builds an r by c grid of bordered text cells, each bound to its own EditorCellModel, and lets
 * the user rename all selected cells at once. Mouse handlers on each border toggle IsSelected. A
 * PropertyChanged handler on each model points the shared text box's DataContext at the cell just
 * selected, or clears it on any deselection. Typing in the box copies its text to every selected
 * cell, but only once the box has already seen a change under the same DataContext. The prefix and
 * postfix buttons rewrite names while the box is detached, and right-click or Accept clears the
 * selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace WelreDor
{
    /// <summary>
    /// ArrayNameEditor.xaml 的交互逻辑
    /// </summary>
    public partial class ArrayNameEditor : UserControl
    {        
        public Button CloseButton => DialogClosButton;

        /// <summary>
        /// Holds whether the last left press selected or deselected its cell, so dragging over
        /// other cells with the button held gives them that same state.
        /// </summary>
        bool IsLastMoustOperationSelect = false;
        /// <summary>
        /// The DataContext under which the text box last changed; a text change is copied to cells
        /// only when it arrives under this same context.
        /// </summary>
        object LatestInputChangeContext { get; set; }
        readonly SolidColorBrush BlackBrush = new SolidColorBrush(Colors.Black);
        /// <summary>
        /// Passed to the background converter; with only the empty-name entry, every name falls
        /// back to that entry, so every cell background is transparent.
        /// </summary>
        readonly IDictionary<string, Brush> colorDict = new Dictionary<string, Brush>() { { "", new SolidColorBrush(Colors.Transparent) } };
        public EditorCellModel[,] AllCellModels { get; private set; }


        public ArrayNameEditor(int r, int c)
        {
            AllCellModels = new EditorCellModel[r, c];
            InitializeComponent();
            for (int ri = 0; ri < r; ri++)
            {
                MainDisplayGrid.RowDefinitions.Add(new RowDefinition());
            }
            for (int ci = 0; ci < c; ci++)
            {
                MainDisplayGrid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            for (int ri = 0; ri < r; ri++)
            {
                for (int ci = 0; ci < c; ci++)
                {
                    // Every cell starts named undefined, so a double-click on an untouched cell
                    // selects every cell still bearing that name.
                    var cellModel = new EditorCellModel() { Name = "undefined" };
                    this.AllCellModels[ri, ci] = cellModel;
                    var display = new TextBlock()
                    {
                        TextWrapping = TextWrapping.Wrap,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    var border = new Border()
                    {
                        Child = display,
                        BorderBrush = this.BlackBrush,
                        DataContext = cellModel
                    };
                    this.MainDisplayGrid.Children.Add(border);
                    Grid.SetRow(border, ri);
                    Grid.SetColumn(border, ci);

                    // Bind Texts
                    var textBinding = new Binding(nameof(EditorCellModel.Name));
                    display.SetBinding(TextBlock.TextProperty, textBinding);
                    // Bind Border Thickness
                    var binding1 = new Binding(nameof(EditorCellModel.IsSelected)) { Converter = BoolToThickness.Instance, Mode = BindingMode.OneWay };
                    // Selected cells get a 2-unit border and the others a 0.2 hairline, through
                    // BoolToThickness.
                    border.SetBinding(Border.BorderThicknessProperty, binding1);
                    // Bind Color
                    var colorBinding = new Binding(nameof(EditorCellModel.Name))
                    {
                        ConverterParameter = colorDict,
                        Converter = NameToColorFromDict.Instance,
                        Mode = BindingMode.OneWay
                    };
                    border.SetBinding(Border.BackgroundProperty, colorBinding);
                    // Bind Events
                    border.MouseLeftButtonDown += (s, e) =>
                    {
                        cellModel.IsSelected = !cellModel.IsSelected;
                        IsLastMoustOperationSelect = cellModel.IsSelected;
                        // The first click of a double-click already toggled the cell and the
                        // second toggled it back, so the state seen here is the original one.
                        // Example: an unselected cell becomes selected, then unselected, so
                        // IsSelected is false and every cell with the same name gets selected; a
                        // cell that started selected ends selected, and the whole selection is
                        // cleared.
                        if (e.ClickCount == 2)
                        {
                            if (cellModel.IsSelected)
                            {
                                foreach (var model in this.AllCellModels)
                                {
                                    model.IsSelected = false;
                                }
                            }
                            else
                            {
                                foreach (var model in this.AllCellModels)
                                {
                                    model.IsSelected = cellModel.Name == model.Name;
                                }
                            }
                        }
                    };
                    border.MouseEnter += (s, e) =>
                    {
                        // Only moving over a cell with the left button held changes its selection;
                        // plain hovering leaves cells alone.
                        if (e.LeftButton == MouseButtonState.Pressed)
                        {
                            cellModel.IsSelected = IsLastMoustOperationSelect;
                        }
                    };

                    // Bind Selection to MainTextBox Context
                    cellModel.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(EditorCellModel.IsSelected))
                        {
                            // Any selection makes the text box show that cell's name, and any
                            // deselection empties its context even when other cells stay selected,
                            // so the box follows the most recent selection.
                            if (s is EditorCellModel model && model.IsSelected)
                            {
                                // Dispatcher.Invoke runs the assignment on the control's thread,
                                // synchronously when the caller is already on it.
                                this.Dispatcher.Invoke(() => this.MainTextInput.DataContext = model);
                            }
                            else
                            {
                                this.Dispatcher.Invoke(() => this.MainTextInput.DataContext = null);
                            }
                        }
                    };
                }
            }

            MainTextInput.TextChanged += (s, e) =>
            {
                var tb = s as TextBox;
                // Changing DataContext makes the OneWay binding reload Text, which raises
                // TextChanged under the new context; that first change only records the context,
                // so selecting a cell never writes its name onto the other selected cells. Later
                // edits under the same context go to every selected cell. Example: select
                // differently named cells A then B and the box shows B's name; typing X then sets
                // both A and B to that name followed by X.
                if (tb?.DataContext == LatestInputChangeContext)
                {
                    if (tb is not null)
                        foreach (var model in AllCellModels)
                        {
                            if (model.IsSelected)
                            {
                                model.Name = tb.Text;
                            }
                        }
                }
                else
                {
                    LatestInputChangeContext = tb?.DataContext;
                }
            };
        }

        /// <summary>
        /// Right-clicking the grid clears every selection, and each deselection also resets the
        /// text box context to null.
        /// </summary>
        private void MainDisplayGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            foreach (var model in AllCellModels)
            {
                if (model.IsSelected)
                    model.IsSelected = false;
            }
        }

        /// <summary>
        /// Accept only ends the edit by clearing the selection; names were already written as the
        /// user typed.
        /// </summary>
        private void Accept_Button_Click(object sender, RoutedEventArgs e)
        {
            foreach (var model in AllCellModels)
            {
                if (model.IsSelected)
                    model.IsSelected = false;
            }
        }

        private void AddPrefix_Button_Click(object sender, RoutedEventArgs e)
        {
            var prefix = TextDialog.Ask("Add prefix to selected items.");
            // When TextDialog.Ask returns null, no name changes.
            if (prefix is not null)
            {
                var tempContext = MainTextInput.DataContext;
                // Detaching the text box first keeps a rename of the bound cell from reaching it
                // as a TextChanged under the same context, which would copy that one cell's new
                // name over every selected cell. Restoring the context afterward counts as a
                // context change, so nothing is copied then either.
                this.MainTextInput.DataContext = null;
                foreach (var model in this.AllCellModels)
                {
                    if (model.IsSelected)
                    {
                        model.Name = prefix + model.Name;
                    }
                }
                this.MainTextInput.DataContext = tempContext;
            }
        }

        private void AddPostfix_Button_Click(object sender, RoutedEventArgs e)
        {
            // Same steps as the prefix handler, but the text is appended after each selected name.
            var prefix = TextDialog.Ask("Add postfix to selected items.");
            if (prefix is not null)
            {
                var tempContext = MainTextInput.DataContext;
                this.MainTextInput.DataContext = null;
                foreach (var model in this.AllCellModels)
                {
                    if (model.IsSelected)
                    {
                        model.Name = model.Name + prefix;
                    }
                }
                this.MainTextInput.DataContext = tempContext;
            }
        }

        private static readonly SolidColorBrush unselected = new SolidColorBrush(Colors.White);
        private static readonly SolidColorBrush selected = new SolidColorBrush(Colors.LightGray);

        public partial class EditorCellModel : ObservableObject
        {
            /// <summary>
            /// The toolkit generator turns these fields into Name and IsSelected properties that
            /// raise PropertyChanged, which the cell bindings and the editor's handlers depend on.
            /// </summary>
            [ObservableProperty]
            private string name = "";
            [ObservableProperty]
            private bool isSelected;
        }

        private class NameToColorFromDict : IValueConverter
        {
            private Brush defaultBrush = new SolidColorBrush(Colors.White);
            /// <summary>
            /// Looks the name up in the dictionary passed as ConverterParameter; the editor's
            /// Dictionary also implements IReadOnlyDictionary, so the cast succeeds. A missing
            /// dictionary or any exception gives white, and a null or unknown name gives the
            /// empty-name entry.
            /// </summary>
            public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            {
                try
                {
                    var dict = parameter as IReadOnlyDictionary<string, Brush>;
                    var text = value as string;
                    if (dict is null) return defaultBrush;
                    if (text is null) return dict[""];
                    return dict.TryGetValue(text, out var result) ? result : dict[""]!;
                }
                catch (Exception) { return defaultBrush; }
            }
            public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
            public static readonly NameToColorFromDict Instance = new();
        }

        private class BoolToThickness : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var v = (bool)value;
                if (v)
                {
                    return new Thickness(2);
                }
                return new Thickness(0.2);
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }

            public static readonly BoolToThickness Instance = new BoolToThickness();
        }
    }
}
