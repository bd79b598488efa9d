/*
 * Shows a histogram window for a bitmap by wrapping it in a new WdHistogramVM used as the
 * DataContext; the window holds no other logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelreDor.DockingManagerWindows.ViewModels;
namespace WelreDor.DockingManagerWindows
{
    /// <summary>
    /// Interaction logic for WdHistogram.xaml
    /// </summary>
    public partial class WdHistogram : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WdHistogram"/> class.
        /// </summary>
        /// <param name="map">BitMap.</param>
        public WdHistogram(System.Drawing.Bitmap map)
        {
            InitializeComponent();

            // The bitmap goes to the view model unchanged, and this window never disposes it.
            this.DataContext = new WdHistogramVM(map);
        }
    }
}
