/*
 * Backs the library viewer: loads compound libraries from files, filters the selected library by
 * substructure patterns, and answers clipboard lookups against it. ApplySmartQuery parses the
 * SmartQueries text into Indigo query objects, and StructureFilterHandler runs them against each
 * molecule whenever the filtered view refreshes. SelectedLibrary rebinds that view and reattaches
 * the filter, so the patterns apply to whichever library is chosen. The three clipboard commands
 * share one matching loop and differ only in what they write for a hit and where the result goes.
 * LibSimmilarity formats the share of one library's molecules found in another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using com.epam.indigo;

using System.Windows;
using WeltaDor.Chemistry;
using System.Collections.Concurrent;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using WeltaDor;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelreDor.Chemistry
{
    public partial class LibraryViewerDataContext : ObservableObject
    {
        /// <summary>
        /// Libraries added by LoadLibrary, one per chosen file.
        /// </summary>
        public ObservableCollection<Library> Libraries { get; private init; } = new ObservableCollection<Library>();

        /// <summary>
        /// The generated SelectedMolecule property also raises a change for DisplayStructure, so
        /// the picture is rendered again when the selection changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayStructure))]
        private Molecule? selectedMolecule;
        public BitmapSource? DisplayStructure
        {
            get
            {
                if (SelectedMolecule == null)
                    return null;

                // Rendered from the molecule on every read; a null selection gives no image.
                using var bmp = SelectedMolecule.Bitmap;
                var hbmp = bmp.GetHbitmap();
                try
                {
                    return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hbmp, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(hbmp);
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        Library? selectedLibrary = null;
        public Library? SelectedLibrary
        {
            get
            {
                return selectedLibrary;
            }
            set
            {
                if (value != selectedLibrary)
                {
                    selectedLibrary = value;

                    // Setting Source makes the view source create a new view for the library, so
                    // the filter has to be attached again every time and then applied with a
                    // refresh; attaching it before Source would put it on the old view.
                    SelectedLibraryViewSource.Source = SelectedLibrary;
                    if (SelectedLibraryViewSource.View != null)
                    {
                        SelectedLibraryViewSource.View.Filter = StructureFilterHandler;
                        SelectedLibraryViewSource.View.Refresh();
                    }

                    OnPropertyChanged("SelectedLibrary");
                }
            }
        }

        /// <summary>
        /// Filtered view over SelectedLibrary; its View is null until a library is selected, which
        /// ApplySmartQuery checks before refreshing.
        /// </summary>
        public CollectionViewSource SelectedLibraryViewSource { get; private init; } = new CollectionViewSource();

        /// <summary>
        /// Default patterns, one per line separated by CRLF; ApplySmartQuery splits on the line
        /// feed and trims the carriage return.
        /// </summary>
        [ObservableProperty]
        private string smartQueries = "c1ccc([OH])c([OH])c1\r\nc1cc([OH])cc([OH])c1\r\nc1c([OH])ccc([OH])c1\r\nC1C(=O)NC1\r\n[SH]\r\nSS\r\n[Fe]\r\n[I]";

        /// <summary>
        /// Patterns parsed by the last ApplySmartQuery; this class creates and disposes them, and
        /// an empty list lets every molecule through the filter.
        /// </summary>
        List<IndigoObject> Queriers { get; init; } = new List<IndigoObject>();

        [RelayCommand]
        private void LoadLibrary()
        {
            // The filter offers both file kinds together, then each one alone; several files may
            // be picked at once.
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog()
            {
                Filter = "*.sdf;*.drugs.csv|*.sdf;*.drugs.csv|*.sdf|*.sdf|*.drugs.csv|*.drugs.csv",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                foreach (var file in dialog.FileNames)
                {
                    // Each file becomes its own library, named by its full path.
                    Library l = new Library();
                    l.Name = file;
                    l.LoadFile(file);

                    Libraries.Add(l);
                }
            }
        }

        /// <summary>
        /// Filter predicate for the view: a molecule passes when at least one pattern matches it,
        /// so the patterns combine as OR. With patterns A and B and a molecule matching only B, A
        /// counts 0, B counts 1, and the result is true.
        /// </summary>
        bool StructureFilterHandler(object obj)
        {
            var x = obj as Molecule;
            if (x != null)
            {
                if (Queriers.Count == 0) 
                    return true;

                // A new Indigo object is made for each molecule and disposed in finally on every
                // path; an exception during matching rejects the molecule.
                var iobjt = x.GetIndigoObj();
                try
                {
                    if (iobjt != null)
                    {
                        using (var matcher = WeltaDor.Chemistry.Chemistry.Indigo.substructureMatcher(iobjt))
                        {
                            foreach (var Q in Queriers)
                            {
                                // A limit of 1 stops counting at the first hit, since only
                                // presence matters.
                                if (matcher.countMatchesWithLimit(Q, 1) > 0)
                                {
                                    return true;
                                }
                            }
                        }
                        return false;
                    }
                    return false;
                }catch
                {
                    return false;
                }
                finally 
                {
                    if (iobjt != null)
                        iobjt.Dispose();
                }
            }
            return false;
        }


        [RelayCommand]
        private void FindNameClipboard()
        {
            // Input is one candidate per line; the trim below removes the carriage return left
            // when CRLF text is split on the line feed.
            string[] PossMols = System.Windows.Clipboard.GetText().Split('\n');

            if (SelectedLibrary != null)
            {
                StringBuilder builder = new StringBuilder();
                foreach (string PossMol in PossMols)
                {
                    string IUPAC_Name = PossMol.Trim();
                    bool found = false;
                    // The first molecule whose display name, CAS or catalogue field contains the
                    // text wins, using case-sensitive ordinal matching; unmatched text is copied
                    // back as is, so the output keeps one line per input line in the same order.
                    foreach (Molecule mol in SelectedLibrary)
                    {
                        if (IUPAC_Name.Length != 0 && (mol.DisplayName.Contains(IUPAC_Name) || mol.CAS.Contains(IUPAC_Name) || mol.Cat.Contains(IUPAC_Name)))
                        {
                            builder.AppendLine(mol.DisplayName);
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        builder.AppendLine(IUPAC_Name);
                    }
                }
                // The clipboard is replaced only when a library is selected; otherwise nothing
                // changes.
                System.Windows.Clipboard.SetText(builder.ToString());
            }
        }
      

        [RelayCommand]
        private void FindCatClipboard()
        {
            // Same lookup as FindNameClipboard, but a hit is replaced by the molecule's catalogue
            // value.
            string[] PossMols = System.Windows.Clipboard.GetText().Split('\n');

            if (SelectedLibrary != null)
            {
                StringBuilder builder = new StringBuilder();
                foreach (string PossMol in PossMols)
                {
                    string IUPAC_Name = PossMol.Trim();
                    bool found = false;
                    foreach (Molecule mol in SelectedLibrary)
                    {
                        if (IUPAC_Name.Length != 0 && (mol.DisplayName.Contains(IUPAC_Name) || mol.CAS.Contains(IUPAC_Name) || mol.Cat.Contains(IUPAC_Name)))
                        {
                            builder.AppendLine(mol.Cat);
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        builder.AppendLine(IUPAC_Name);
                    }
                }
                System.Windows.Clipboard.SetText(builder.ToString());
            }
        }

        [RelayCommand]
        private void FindEverythingClipboard()
        {
            string[] PossMols = System.Windows.Clipboard.GetText().Split('\n');

            if (SelectedLibrary != null)
            {
                StringBuilder builder = new StringBuilder();
                foreach (string PossMol in PossMols)
                {
                    string IUPAC_Name = PossMol.Trim();
                    if (IUPAC_Name.Length == 0)
                        continue;
                    bool found = false;
                    foreach (Molecule mol in SelectedLibrary)
                    {
                        if (mol.DisplayName.Contains(IUPAC_Name) || mol.CAS.Contains(IUPAC_Name) || mol.Cat.Contains(IUPAC_Name))
                        {
                            // Each hit becomes a quoted CSV row of name, CAS and SMILES, while
                            // unmatched text is written as a bare single field.
                            builder.AppendLine($"\"{mol.DisplayName}\",\"{mol.CAS}\",\"{mol.SMILES}\"");
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        builder.AppendLine(IUPAC_Name);
                    }
                }

                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog()
                {
                    Filter = "CSV File|*.csv",
                    DefaultExt = ".csv",
                    FileName = "MoleculesFound.csv",
                };

                // Cancelling the save dialog discards the built text.
                if (dialog.ShowDialog() != true)
                    return;

                try
                {
                    // An existing file is deleted before writing; any failure in the delete or the
                    // write shows a generic error box.
                    if (System.IO.File.Exists(dialog.FileName))
                        System.IO.File.Delete(dialog.FileName);
                    using (System.IO.StreamWriter wout = new System.IO.StreamWriter(dialog.FileName))
                    {
                        wout.Write(builder.ToString());

                    }
                }
                catch
                {
                    MessageBox.Show("Error");
                }
            }
        }

        [RelayCommand]
        private void ApplySmartQuery()
        {
            // Old query objects are disposed before the list is cleared.
            foreach (IndigoObject Q in Queriers)
            {
                if (Q != null)
                    Q.Dispose();
            }
            Queriers.Clear();

            // Empty text leaves the list empty, which lets every molecule pass the filter.
            if (SmartQueries.Length != 0)
            {
                var QSplit = SmartQueries.Split("\n");
                foreach (IndigoObject q in Queriers)
                    q.Dispose();
                Queriers.Clear();
                try
                {
                    foreach (var q in QSplit)
                    {
                        if (q.Trim().Length == 0)
                            continue;

                        // Each trimmed line is parsed as SMARTS and kept in line order.
                        var Q = WeltaDor.Chemistry.Chemistry.Indigo.loadSmarts(q.Trim());
                        Queriers.Add(Q);
                    }
                }
                catch
                {
                    foreach (IndigoObject q in Queriers)
                        q.Dispose();
                    Queriers.Clear();
                    MessageBox.Show("Error");
                }
            }

            // Refreshing runs StructureFilterHandler again over the selected library; before any
            // library is chosen there is no view to refresh.
            if (SelectedLibraryViewSource.View != null)
                SelectedLibraryViewSource.View.Refresh();
        }
    }

    /// <summary>
    /// Takes two libraries and returns the count of the first library's molecules that the second
    /// contains, as a percentage of the second's size, so swapping the two can change the result.
    /// </summary>
    public class LibSimmilarity : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
           
            try
            {
                var lib1 = values[0] as Library;
                var lib2 = values[1] as Library;
              
                if (lib1 != null && lib2 != null)
                {
                    // The same instance returns 100% at once without scanning.
                    if (lib1 == lib2)
                        return "100.0%";
                        
                    // Example: lib1 has 3 molecules, 2 of them are in lib2, and lib2 holds 8, so
                    // 100*2/8.0 gives "25.0%".
                    int TC = lib2.Count;
                    if (TC == 0)
                        return "0.0%";
                    int TH = 0;
                    foreach (var Mol in lib1)
                    {
                        if (lib2.Contains(Mol))
                            TH++;
                    }
                    return $"{(100 * TH) / (double)(TC):F1}%";
                   
                }
                else
                    return "0.0%";


            }
            catch
            {
                // Any exception, including one from getting fewer than two values, yields 0.0%.
                return "0.0%";
            }
          
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only; the text cannot be converted back into libraries.
            throw new NotSupportedException();
        }
    }
}
