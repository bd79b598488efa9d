/*
 * Fills the manual spot selection window. The spot names become the source of the view model's
 * SpotGroupViewSource. The view model's Spots collection is then filled from the resulting view.
 * The view model comes from the XAML, not from this code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WeltaDor;
using WelreDor.DockingManagerWindows.ViewModels;
namespace WelreDor.DockingManagerWindows
{
    /// <summary>
    /// Interaction logic for WdSelectSpotsManual.xaml
    /// </summary>
    public partial class WdSelectSpotsManual : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WdSelectSpotsManual"/> class.
        /// </summary>
        /// <param name="spotsNames">Spots.</param>
        public WdSelectSpotsManual(List<string> spotsNames )
        {
            InitializeComponent();
            if (this.DataContext is WdSelectSpotsManualVM vM)
            {
                vM.SpotGroupViewSource.Source = spotsNames;
                // Reading the View instead of the list makes Spots follow any sorting or filtering
                // the view source applies; Spots is appended to, not cleared first.
                foreach(var spot in vM.SpotGroupViewSource.View)
                {
                    vM.Spots.Add(spot as string);
                }
                
            }
            
        }
    }
}
