/*
 * View of PowerPointExportVM: the experiments, phases and spot groups to check, the slide layout
 * to use, and the list of pages that Generate writes to a presentation.
 */
using System.Windows.Controls;

namespace WelreDor.DockingManagerUserControls
{
    public partial class PowerPointExportControl : UserControl
    {
        public PowerPointExportControl()
        {
            InitializeComponent();
        }
    }
}
