/*
 * Shows a dictionary of setup entries and their string values as a grouped, filterable grid, and
 * lets the user edit one value at a time. Each entry is wrapped in an EntryDataRow that reads and
 * writes straight through to the same dictionary, so edits land in the caller's dictionary. Rows
 * are also indexed by code name. A CollectionViewSource filters rows by visibility level, search
 * text or the invalid-only switch, and RefreshFilters runs that filter again after any change.
 * Selecting a row fills the edit panel and its history list. Accept, Enter or a history menu item
 * sends the value through ChangeValueWithLogics, which also rebuilds the save path when the user,
 * experiment or master folder changes.
 */
using WeltaDor;
using WeltaDor.DataService;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WelreDor
{
    /// <summary>
    /// Interaction logic for ExperimentSetupControl.xaml
    /// </summary>
    public partial class ExperimentSetupControl : UserControl
    {
        /// <summary>
        /// The caller's dictionary, held by reference: every row writes into it, and the search
        /// also matches against its values.
        /// </summary>
        private IDictionary<ExperimentSetupEntry, string> EntryDictinary { get; set; }

        /// <summary>
        /// A row passes the filter only if it is visible under this level; it is set by the
        /// SelectionChanged that the constructor raises.
        /// </summary>
        private ExperimentSetupEntry.VisibilityType currentVisibility;

        /// <summary>
        /// The checkbox handler writes this field directly, so the checkbox is not set back onto
        /// itself.
        /// </summary>
        private bool onlyInvalidFields;

        /// <summary>
        /// When true, the two read-only editability kinds can no longer be edited, and only
        /// Editable entries stay editable.
        /// </summary>
        public bool IsAnalyzingData { get; set; } = false;

        /// <summary>
        /// When true, the edit panel is hidden for every entry and the context menu adds a disabled
        /// not-editable item.
        /// </summary>
        public bool IsReadOnly { get; set; } = false;

        CollectionViewSource viewSource = new CollectionViewSource();

        public ExperimentSetupControl(IDictionary<ExperimentSetupEntry, string> dict)
        {
            EntryDictinary = dict;

            InitializeComponent(); 
            
            // Adding to DataRowDictByName throws if two entries share a code name.
            foreach (var pair in EntryDictinary)
            {
                EntryDataRow row = new(pair.Key, dict);
                Entries.Add(row);

                DataRowDictByName.Add(pair.Key.CodeName, row);
            }

            // The filter is attached before Source is set, so the first view is already filtered.
            viewSource.Filter += SearchFunction;
            viewSource.Source = Entries;
            viewSource.View.GroupDescriptions.Add(new PropertyGroupDescription("Group"));

            MainDataGrid.DataContext = viewSource;

            VisibilityComboBox.ItemsSource = ExperimentSetupEntry.VisibilitySortedNames;
            // Selecting index 1 raises SelectionChanged, which sets currentVisibility and
            // refreshes; until then currentVisibility holds the enum's default value.
            VisibilityComboBox.SelectedIndex = 1;
        }

        public ObservableCollection<EntryDataRow> Entries { get; private set; } = new();
        /// <summary>
        /// Rows keyed by code name, used to reach the rows that the save path logic ties together.
        /// </summary>
        SortedDictionary<string, EntryDataRow> DataRowDictByName { get; set; } = new();

        /// <summary>
        /// Handle logic like synchronzation of folder and experimentname here
        /// </summary>
        private void ChangeValueWithLogics(EntryDataRow row, string value)
        {
            // For ReadOnlyPersistence entries, any answer other than Yes leaves the value
            // unchanged.
            if (row.Entry.Editability == ExperimentSetupEntry.EditabilityType.ReadOnlyPersistence)
            {
                DeviceIdentifierService.GetCpuID();
                if (MessageBox.Show($"Warning: This setting will affect globally, continue?", "Warning", System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            // A value that fails validation is still stored, but it skips the save path step, and
            // the row then shows as invalid.
            if (row.Entry.Validate(value))
            {
                switch (row.Entry.CodeName)
                {
                    case "Username":
                    case "ExperimentName":
                    case "MasterDataDirectory":

                        // Indexing throws if the dictionary holds no entry with the code name
                        // SavePath; the same holds for the three names read below.
                        var savePathRow = DataRowDictByName["SavePath"];

                        var date = DateTime.Now;

                        // The save path is regenerated only while it is null or still contains the
                        // shape this method builds: a name segment, a six-digit folder, then a
                        // digit run, a dash and four digits. A path typed by hand without that
                        // shape is kept, and only the edited row changes.
                        if (savePathRow.Value == null || System.Text.RegularExpressions.Regex.IsMatch(savePathRow.Value, @"[\w ]+\\[0-9]{6}\\[0-9]{2,8}-[0-9]{4}"))
                        {
                            // The edited row is stored first, so the path below is built from its
                            // new value.
                            row.ChangeValue(value, true);

                            // A missing user name becomes the fallback text. A missing experiment
                            // name adds nothing, while a present one is appended after a space.
                            var userName = DataRowDictByName["Username"].Value ?? "User Unspecified";


                            var expName = DataRowDictByName["ExperimentName"].Value;
                            expName = expName == null ? "" : " " + expName;

                            var masterDir = DataRowDictByName["MasterDataDirectory"].Value;

                            // Builds master folder + user + \yyyyMM\yyyyMMdd-HHmm + experiment
                            // name from the current local time. No separator is added after the
                            // master folder, and a null folder counts as empty. For user Ann and
                            // experiment X, the tail reads Ann\yyyyMM\yyyyMMdd-HHmm X.
                            var newSavePath = masterDir + userName + @"\" + date.ToString("yyyy") + date.ToString("MM") + @"\" + date.ToString("yyyyMMdd") + "-" + date.ToString("HHmm") + expName;


                            // The generated path is not written to the value history.
                            DataRowDictByName["SavePath"].ChangeValue(newSavePath, false);
                        }
                        else
                            row.ChangeValue(value, true);
                        break;

                    default:
                        row.ChangeValue(value, true);
                        break;
                }
            }
            else
                row.ChangeValue(value, true);
        }

        public bool OnlyInvalidFields
        {
            get { return onlyInvalidFields; }
            set
            {
                // Dispatcher.Invoke lets the setter be called from any thread, since it touches
                // the checkbox and the view.
                Dispatcher.Invoke(() =>
                {
                    onlyInvalidFields = value;
                    OnlyInvalidFieldsCheckbox.IsChecked = value;
                    RefreshFilters();
                });
            }
        }

        private void SearchFunction(object sender, FilterEventArgs e)
        {
            var row = (e.Item as EntryDataRow);

            // In invalid-only mode, visibility and search text are ignored and every invalid row
            // shows.
            if (OnlyInvalidFields)
                e.Accepted = !row.IsValid;
            else
                e.Accepted = row.Entry.Visibility.IsVisibleUnder(currentVisibility) &&
         (row.Name.Contains(searchText) ||
         row.Entry.Description.Contains(searchText) ||
         (EntryDictinary[row.Entry]?.Contains(searchText) ?? false));
        }

        private void RefreshFilters()
        {
            // Removing and re-adding the handler makes the view run the filter again over all
            // rows; grouping is then rebuilt to fit the new set.
            viewSource.Filter -= SearchFunction;
            viewSource.Filter += SearchFunction;
            viewSource.View.GroupDescriptions.Clear();
            viewSource.View.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        }

        private string searchText = "";

        private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            searchText = SearchTextBox.Text;
            RefreshFilters();
        }

        private void VisibilityComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo box items are enum names, so parsing the selected text gives the matching
            // VisibilityType.
            var v = Enum.Parse(typeof(ExperimentSetupEntry.VisibilityType), (string)VisibilityComboBox.SelectedItem) as ExperimentSetupEntry.VisibilityType?;

            currentVisibility = v!.Value;

            RefreshFilters();
        }

        private EntryDataRow SelectedDataRow { get; set; }

        private ExperimentSetupEntry SelectedEntry => SelectedDataRow?.Entry;

        private void MainDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no row selected, the panel keeps showing the previous entry.
            SelectedDataRow = MainDataGrid.SelectedItem as EntryDataRow;

            if (SelectedDataRow != null)
            {
                var history = EntryValueHistories.Histories[SelectedEntry.CodeName];

                MainValueInput.Text = SelectedDataRow.Value;
                DescriptionTextBlock.Text = SelectedEntry.Description;
                EditabilityTextBlock.Text = SelectedEntry.Editability.ToString();
                CodenameTextBlock.Text = SelectedEntry.CodeName;
                HintRun.Text = SelectedEntry.InputHint;

                // The input's drop-down is refilled with this entry's past values.
                MainValueInput.Items.Clear();

                foreach (var pastValue in history)
                    MainValueInput.Items.Add(new ComboBoxItem() { Content = pastValue });

                // With IsReadOnly set, the panel is hidden and the date picker is left as it was.
                if (IsReadOnly)
                {
                    EditEntryPanel.Visibility = System.Windows.Visibility.Hidden;
                    return;
                }

                // Editable entries are always editable; the two read-only kinds are editable only
                // while no data is being analyzed.
                if (SelectedEntry.Editability == ExperimentSetupEntry.EditabilityType.Editable ||
                    (IsAnalyzingData == false && SelectedEntry.Editability == ExperimentSetupEntry.EditabilityType.ReadOnlyNonPersistence) ||
                (IsAnalyzingData == false && SelectedEntry.Editability == ExperimentSetupEntry.EditabilityType.ReadOnlyPersistence)
                )
                    EditEntryPanel.Visibility = System.Windows.Visibility.Visible;
                else
                    EditEntryPanel.Visibility = System.Windows.Visibility.Hidden;


                // Code names containing "date" in any letter case, such as StartDate, also show
                // the date picker.
                if (SelectedEntry.CodeName.ToLower().Contains("date"))
                    MainDatePicker.Visibility = System.Windows.Visibility.Visible;
                else
                    MainDatePicker.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void MainDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // The d format writes the short date of the current culture; a cleared date gives
            // empty text.
            MainValueInput.Text = $"{MainDatePicker.SelectedDate:d}";
        }

        private void ValueAcceptButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEntry != null)
            {
                // Invalid input is turned away here with a message, so this path never stores an
                // invalid value.
                if (SelectedEntry.Validate(MainValueInput.Text))
                {
                    ChangeValueWithLogics(SelectedDataRow, MainValueInput.Text);
                    RefreshFilters();
                }
                else
                    MessageBox.Show("Input Value Invalid");
            }
        }

        private void ValueRejectButton_Click(object sender, RoutedEventArgs e)
        {
            // Discards the typed text by showing the stored value again.
            MainValueInput.Text = SelectedDataRow?.Value;
        }



        /// <summary>
        /// Grid row over one entry. It keeps no copy of the value but reads and writes the shared
        /// dictionary, so Value and IsValid always reflect the dictionary.
        /// </summary>
        public class EntryDataRow : INotifyPropertyChanged
        {
            private IDictionary<ExperimentSetupEntry, string> linkedDictinary;

            public ExperimentSetupEntry Entry { get; private set; }

            public string Group => Entry.Group;

            public string Name => Entry.Name;
            public string Value => linkedDictinary[Entry];
            public bool IsValid => Entry.Validate(Value);

            public event PropertyChangedEventHandler? PropertyChanged;

            public void ChangeValue(string val, bool recordHistory = true)
            {
                linkedDictinary[Entry] = val;

                // History is recorded only when the caller asks for it and the entry has
                // SaveHistory set.
                if (recordHistory & Entry.SaveHistory)
                    EntryValueHistories.UpdateRecord(Entry.CodeName, val);

                // Both notifications are needed: Value updates the cell, and IsValid updates the
                // row color through the converter.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValid)));
            }

            public EntryDataRow(ExperimentSetupEntry entry, IDictionary<ExperimentSetupEntry, string> dict)
            {
                Entry = entry;
                linkedDictinary = dict;
            }
        }

        private void OnlyInvalidFieldsCheckbox_Click(object sender, RoutedEventArgs e)
        {
            // Unchecked and indeterminate both count as false.
            onlyInvalidFields = OnlyInvalidFieldsCheckbox.IsChecked.GetValueOrDefault();
            RefreshFilters();
        }

        private void EntryRowContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            

            if (SelectedEntry != null)
            {
                // The menu is rebuilt from the selected entry's history each time it opens.
                var history = EntryValueHistories.Histories[SelectedEntry.CodeName];

                var menu = sender as ContextMenu;
                menu.Items.Clear();
                if (IsReadOnly)
                    menu.Items.Add(new MenuItem() { Header = "Entry not editable", IsEnabled = false });
                else if (SelectedEntry.Editability == ExperimentSetupEntry.EditabilityType.Editable
                    || (SelectedEntry.Editability == ExperimentSetupEntry.EditabilityType.ReadOnlyNonPersistence && IsAnalyzingData == false)
                    || (SelectedEntry.Editability == ExperimentSetupEntry.EditabilityType.ReadOnlyPersistence && IsAnalyzingData == false)
                    )
                {
                    // With no history, the menu shows only the disabled not-editable item.
                    if (history.Any())
                    {
                    foreach (var pastValue in history)
                    {
                        var item = new MenuItem() { Header = pastValue };
                        // Each foreach pass has its own pastValue, so each item applies its own
                        // value, through ChangeValueWithLogics and without the Accept button's
                        // validation check.
                        item.Click += (object s, RoutedEventArgs g) =>
                        {
                            ChangeValueWithLogics(SelectedDataRow, pastValue);
                            RefreshFilters();
                        };

                        menu.Items.Add(item);
                    }

                    menu.Items.Add(new Separator());

                    var clearItem = new MenuItem() { Header = "Clear History" };
                    clearItem.Click += (object s, RoutedEventArgs g) =>
                    {
                        // Reads SelectedEntry at click time, not at the time the menu was built.
                        EntryValueHistories.ClearRecord(SelectedEntry.CodeName);
                    };

                    menu.Items.Add(clearItem);
                    } else
                        menu.Items.Add(new MenuItem() { Header = "Entry not editable", IsEnabled = false });

                }
                else
                {
                    menu.Items.Add(new MenuItem() { Header = "Entry not editable", IsEnabled = false });
                }

            }
        }

        /// <summary>
        /// Exposes the close button so the hosting window can attach its own handler.
        /// </summary>
        public Button CloseButton => DialogClosButton;

        private void MainValueInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter accepts the typed value in the same way as the Accept button.
            if (e.Key == System.Windows.Input.Key.Enter)
                ValueAcceptButton_Click(sender, e);
        }
    }
}
