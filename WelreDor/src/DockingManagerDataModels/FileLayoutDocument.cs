/*
 * Defines two AvalonDock documents: one shows a selected molecule and the other hosts a video
 * control. The molecule document makes itself the data context of its own control, and every value
 * the control shows is computed on read from DisplayMolecule. Assigning DisplayMolecule raises
 * change notices for the derived image, extra info and fragment properties, so bindings read them
 * again. The query command runs a substructure count on the same molecule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using WeltaDor.Chemistry;


using AvalonDock;
using AvalonDock.Controls;
using AvalonDock.Layout;
using System.Windows.Interop;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using WelreDor.DockingManagerUserControls;
using CommunityToolkit.Mvvm.Input;
using WeltaDor;


namespace WelreDor.DockingManagerDataModels
{
    public partial class SampleInfoLayoutDocument : LayoutDocument
    {
        [XmlIgnore()]
        private Molecule displayMolecule;

        public ObservableCollection<Molecule> AllMolecules { get; private set; } = new ObservableCollection<Molecule>();

        /// <summary>
        /// Single collection instance that Fragments refills on each read, so bindings keep the
        /// same reference while its items change.
        /// </summary>
        private ObservableCollection<BitmapSource> fragnames = new ObservableCollection<BitmapSource>();
        /// <summary>
        /// Pattern that PerformQuery passes unchanged to MatchSubstructure.
        /// </summary>
        public string QueryText { get; set; } = "SS";

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public SampleInfoLayoutDocument() : base()
        {
            Title = "Molecule";
            // The document builds its own control and binds it to itself, so the control's
            // bindings resolve against these properties.
            SampleInfoControl uc = new SampleInfoControl();
            this.Content = uc;
            uc.DataContext = this;
        }

        [XmlIgnore()]
        public Molecule DisplayMolecule
        {
            get
            {
                return displayMolecule;
            }
            set
            {if (displayMolecule != value)
                {
                    RaisePropertyChanging("DisplayMolecule");
                    RaisePropertyChanging("MoleculeBitmapSource");
                    RaisePropertyChanging("MoleculeExtraInfo");
                    RaisePropertyChanging("Fragments");
                    displayMolecule = value;
                    RaisePropertyChanged("Fragments");
                    RaisePropertyChanged("MoleculeExtraInfo");
                    RaisePropertyChanged("MoleculeBitmapSource");
                    RaisePropertyChanged("DisplayMolecule");
                }
            }
        }
        [XmlIgnore()]
        public BitmapSource MoleculeBitmapSource
        {
            get
            {
                try
                {
                    if (DisplayMolecule == null)
                        return null;
                    // Converts the molecule's GDI bitmap to a WPF image; any exception while
                    // rendering yields null, so the binding gets no picture instead of an
                    // exception.
                    var hbmp = DisplayMolecule.Bitmap.GetHbitmap();
                    try
                    {
                        return Imaging.CreateBitmapSourceFromHBitmap(hbmp, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    }
                    finally
                    {
                        DeleteObject(hbmp);
                    }
                }
                catch
                {
                    return null;
                }
            }
        }
        [XmlIgnore()]
        public IEnumerable<Tuple<string, string>> MoleculeExtraInfo
        {
            get
            {
                // With no molecule the sequence is empty; each entry is copied into a new tuple as
                // it is enumerated.
                if (DisplayMolecule != null)
                {
                    foreach (var entry in DisplayMolecule.ExtraInfo)
                    {
                        yield return new Tuple<string, string>(entry.Item1, entry.Item2);
                    }
                }
            }
        }

        public ObservableCollection<BitmapSource> Fragments
        {
            get
            {
                // Every read clears the collection and renders all fragments of DisplayMolecule
                // again.
                fragnames.Clear();
                if (DisplayMolecule != null)
                {

                    foreach (var v in DisplayMolecule.Fragments)
                    {
                        // Bracketed tokens of digits followed by an asterisk are replaced before
                        // rendering, so "C[3*]O" becomes "C[R]O".
                        var bmp = Molecule.RenderSMILE(Regex.Replace(v, "(\\[\\d+\\*\\])", "[R]")).GetHbitmap();
                        try
                        {
                            fragnames.Add(Imaging.CreateBitmapSourceFromHBitmap(bmp, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()));
                        }
                        finally
                        {
                            DeleteObject(bmp);
                        }
                    }
                }
                return fragnames;
            }
        }

        [RelayCommand]
        public void PerformQuery()
        {
            try
            {
                // Shows the match count in a message box; with no molecule, or if matching throws,
                // nothing is shown.
                if (DisplayMolecule != null)
                {
                    MessageBox.Show(DisplayMolecule.MatchSubstructure(QueryText).ToString() + " Matches");

                }
            }
            catch
            {

            }
        }
    }

    public class VideoLayoutDocument : LayoutDocument
    {

        public VideoLayoutDocument() : base()
        {
            Title = "Video";
            // Unlike the molecule document, this one sets no data context on its control.
            CanClose = true;
            VideoControl uc = new VideoControl();
            this.Content = uc;

        }

    }
}
