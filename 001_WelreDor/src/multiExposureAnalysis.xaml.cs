/*
 * User control for multi-exposure analysis that only loads its markup, which is an empty grid.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace WelreDor
{
    /// <summary>
    /// Interaction logic for multiExposureAnalysis.xaml
    /// </summary>
    public partial class MultiExposureAnalysis : UserControl
    {
        public MultiExposureAnalysis()
        {
            InitializeComponent();
        }

    }
}
