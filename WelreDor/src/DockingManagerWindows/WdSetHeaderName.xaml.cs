/*
 * Opens a header rename window centred on the screen, with a WdSetHeaderNameVM as DataContext that
 * receives this window and the current header text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelreDor.DockingManagerWindows.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace WelreDor.DockingManagerWindows
{
    /// <summary>
    /// Interaction logic for WdSetHeaderName.xaml
    /// </summary>
    public partial class WdSetHeaderName : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WdSetHeaderName"/> class.
        /// </summary>
        /// <param name="name">The current header.</param>
        public WdSetHeaderName( string name )
        {
            this.InitializeComponent();
            // Assigned before the window is shown, which is when WPF applies the startup location,
            // and after InitializeComponent, so it overrides any XAML value.
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.DataContext = new WdSetHeaderNameVM(this, name);
        }
    }
}
