/*
 * User control for ReanalysisDataModel (its DataContext, set by whoever opens it): the video list
 * box VideosListBox, the array and flow-phase commands, and the start, cancel and progress row.
 */
using WeltaDor;
using System.Windows.Controls;

namespace WelreDor
{
    public partial class Reanalysis : UserControl
    {

        public Reanalysis()
        {
            InitializeComponent();
        }
    }
}
