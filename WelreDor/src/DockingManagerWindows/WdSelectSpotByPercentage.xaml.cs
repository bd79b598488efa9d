/*
 * Turns the given phases into display labels and passes them to the view model that the XAML sets
 * as DataContext. The view model is not created here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WeltaDor;
using WelreDor.DockingManagerWindows.ViewModels;
namespace WelreDor.DockingManagerWindows
{
    /// <summary>
    /// Interaction logic for WdSelectSpotByPercentage.xaml
    /// </summary>
    public partial class WdSelectSpotByPercentage : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WdSelectSpotByPercentage"/> class.
        /// </summary>
        /// <param name="phases">Phases.</param>
        public WdSelectSpotByPercentage(List<SampleFlowPhase> phases)
        {
            InitializeComponent();
            // Each label is the phase Name, a space, then ConcentrationAnyType, so phases sharing
            // a name are told apart by concentration; a null list throws here.
            var phaseNames = phases.Select(it => it.Name + " " + it.ConcentrationAnyType).ToList<string>();
            // If the XAML does not supply a WdSelectSpotByPercentageVM, the labels are silently
            // dropped.
            if (this.DataContext is WdSelectSpotByPercentageVM vM)
            {
                vM.PhaseNames = phaseNames;
            }

        }
    }
}
