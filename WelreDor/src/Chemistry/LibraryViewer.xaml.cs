/*
 * Code-behind for the library viewer, which only loads its XAML-defined layout.
 */
using WelreDor.Chemistry;
using System.Windows.Controls;

namespace WelreDor.Chemistry
{
    /// <summary>
    /// Interaction logic for LibraryViewer.xaml
    /// </summary>
    public partial class LibraryViewer : UserControl
    {

        public LibraryViewer()
        {
            InitializeComponent();
        }

        
    }
}
