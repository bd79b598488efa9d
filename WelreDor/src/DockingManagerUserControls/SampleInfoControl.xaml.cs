/*
 * View of the molecule document: SampleInfoLayoutDocument builds this control and sets itself as
 * its data context, so the layout in the XAML binds straight to the document's members.
 */
using System.Windows.Controls;

namespace WelreDor.DockingManagerUserControls
{
    public partial class SampleInfoControl : UserControl
    {
        public SampleInfoControl()
        {
            InitializeComponent();
        }
    }
}
