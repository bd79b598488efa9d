/*
 * User control whose markup holds a single list box, VideosListBox.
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
