/*
 * Exports library matches for the chosen comparison result, and writes and opens a PowerPoint
 * report. Both commands start from a save dialog. The CSV export reads shared state: the selected
 * result, the minimum rating and the name lookup table. For each sample rated high enough it
 * writes the name, then a library value. It tries an exact key first, then an equal integer, then
 * a key suffix. The report is written on a worker thread, its file times are set, and it is opened
 * through Explorer.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace WelreDor.DockingManagerDataModels
{
    public partial class CompareReplicationLayoutDocument : AvalonDock.Layout.LayoutDocument
    {
        public bool ExportKineticTitrationStyledCurves { get; set; }
        public bool SortByKd { get; set; }
        public bool IncludeLibraryInfo { get; set; }
        public bool IncludeChipImages { get; set; }
        public bool IncludeFlowPhaseSetup { get; set; }
        public bool IncludeFileName { get; set; }

        /// <summary>
        /// The toolkit generates an ExportLookupOfNamesCommand property from this method for
        /// binding.
        /// </summary>
        [RelayCommand]
        private void ExportLookupOfNames()
        {
            if (SelectedCompareResult == null)
            {
                MessageBox.Show("No Data Selected for Export.");
                return;
            }
            // An empty table means no library has been imported, so every row would otherwise read
            // Not Found.
            if(ExportNameLookupTable.Count == 0)
            {
                MessageBox.Show("Refrence Library Not Imported");
                return;
            }

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "*.csv|*.csv";
            dlg.OverwritePrompt = true;
            // The dialog suggests the sample name as the file name, such as Run12.csv.
            dlg.FileName = SelectedCompareResult.SampleName + ".csv";
            bool? result = dlg.ShowDialog();

            if (result != true) return;

            try
            {
                if (File.Exists(dlg.FileName))
                {
                    File.Delete(dlg.FileName);
                }

                using (StreamWriter file = new(dlg.FileName, false, Encoding.UTF8))
                {
                    // Each sample in the selected result becomes at most one CSV row.
                    foreach (var sample in SelectedCompareResult)
                    {
                        // The threshold is inclusive, so with a minimum of 3 a sample rated 3 is
                        // exported and one rated 2 is skipped.
                        if (sample.UserMarkRating >= ExportMinUserRating)
                        {
                            // The name and comma are written before the lookup, so every row is
                            // name,value whichever branch supplies the value.
                            file.Write(CsvField(sample.Name) +",");
                            if (ExportNameLookupTable.TryGetValue(sample.Name, out string value))
                            {
                                file.WriteLine(CsvField(value));
                            }
                            else
                            {
                                // This branch runs only when there is no exact key match. A
                                // numeric name such as "7" matches keys that parse to the same
                                // integer, such as "007".
                                var isNumber = int.TryParse(sample.Name, out int sampleNumber);
                                if (isNumber)
                                {
                                    var numberSearch = ExportNameLookupTable.Where(s =>
                                    {
                                        var isNumber = int.TryParse(s.Key, out int queryNumber);
                                        return isNumber && queryNumber == sampleNumber;
                                    });
                                    // If two keys such as "7" and "07" both parse to 7, the count
                                    // is 2 and the row reads Not Found.
                                    if (numberSearch.Count() == 1)
                                    {
                                        file.WriteLine(CsvField(numberSearch.First().Value));
                                    }
                                    else
                                    {
                                        file.WriteLine("Not Found");
                                    }
                                }
                                else
                                {
                                    // A non-numeric name matches any key ending with it, so "A1"
                                    // matches both "Plate_A1" and "Plate_BA1".
                                    var numberSearch = ExportNameLookupTable.Where(s =>
                                    {
                                        return s.Key.EndsWith(sample.Name);
                                    });
                                    if (numberSearch.Count() == 1)
                                    {
                                        file.WriteLine(CsvField(numberSearch.First().Value));
                                    }
                                    else if (numberSearch.Count() > 1)
                                    {
                                        file.WriteLine("More Than One Found");
                                    }
                                    else
                                    {
                                        file.WriteLine("Not Found");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure while writing the file, including an error from the lookup, ends in
                // this one message.
                MessageBox.Show("Error");
                return;
            }

        }

        /// <summary>
        /// This generates a PowerPointReportCommand property.
        /// </summary>
        [RelayCommand]
        public void PowerPointReport() 
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "*.pptx|*.pptx;*.ppt";
            dlg.OverwritePrompt = true;
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                // Generation runs on a worker thread, so the command returns once the dialog
                // closes.
                Task.Run(() => { 

                    try
                    {
                        GeneratePowerpoint(dlg.FileName);
                        FileInfo info = new FileInfo(dlg.FileName);
                        // All three file times are set to the moment the report finishes.
                        info.LastAccessTime = DateTime.Now;
                        info.LastWriteTime = DateTime.Now;
                        info.CreationTime = DateTime.Now;
                        // Passing the path to explorer opens the file in the program set up for
                        // its type.
                        System.Diagnostics.Process.Start("explorer", dlg.FileName);
                    }
                    catch (Exception) { MessageBox.Show("pptx Export Failed"); }
                });

            }
        }

        private static string CsvField(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

    }
}
