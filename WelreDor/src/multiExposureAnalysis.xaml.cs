/*
 * User control for multi-exposure analysis: a button bound to its model's LoadImagesCommand.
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
