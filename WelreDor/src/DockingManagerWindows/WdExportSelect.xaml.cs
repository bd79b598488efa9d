/*
 * Opens the export selection window, handing the spot and phase name lists to a new
 * WdExportSelectVM that becomes its DataContext; the window has no other logic.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WelreDor.DockingManagerWindows.ViewModels;

namespace WelreDor.DockingManagerWindows
{
    /// <summary>
    /// Interaction logic for WdExportSelect.xaml
    /// Purpose: Interaction window for select export params.
    /// </summary>
    public partial class WdExportSelect : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WdExportSelect"/> class.
        /// </summary>
        /// <param name="spots">Spot names.</param>
        /// <param name="phases">Phase names.</param>
        public WdExportSelect( List<string> spots, List<string> phases )
        {
            InitializeComponent();
            // Set after InitializeComponent, so it replaces any DataContext the XAML may declare;
            // the lists are passed on as given.
            this.DataContext = new WdExportSelectVM(spots, phases);
        }
    }
}
