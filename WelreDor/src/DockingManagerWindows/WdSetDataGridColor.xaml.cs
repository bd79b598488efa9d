/*
 * Opens the grid colour window with a new WdSetDataGridColorVM as DataContext, giving it both this
 * window and the maximum area value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using WelreDor.DockingManagerWindows.ViewModels;
namespace WelreDor.DockingManagerWindows
{
    /// <summary>
    /// Interaction logic for WdSetDataGridColor.xaml
    /// </summary>
    public partial class WdSetDataGridColor : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WdSetDataGridColor"/> class.
        /// </summary>
        /// <param name="max">Max area.</param>
        public WdSetDataGridColor(double max)
        {
            InitializeComponent();
            // The view model receives the window instance along with max, so it holds a reference
            // back to this window.
            this.DataContext = new WdSetDataGridColorVM(this, max);
        }
    }
}
