/*
 * A dockable tab that wraps a PlotControl. It listens to the control's view model for
 * DisplayedChanged and stores the flag as "True" or "False" text in the inherited Description, so
 * the state goes wherever Description goes.
 */
using AvalonDock.Layout;
using WeltaDor;
using WelreDor.DockingManagerUserControls;
using WelreDor.DockingManagerUserControls.ViewModels;
using System.Collections.Generic;

namespace WelreDor.DockingManagerDataModels
{
    [System.Serializable]
    public class PlotLayoutDocument : LayoutDocument
    {
        public bool OriginalPlotDisplayed
        {
            get
            {
                // Any Description other than exactly "True", including null, reads as false.
                if (Description == "True") return true;
                else return false;
            }
            set
            {
                if (value)
                {
                    Description = "True";
                }
                else
                {
                    Description = "False";
                }
            }
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one sets neither Title nor CanClose.
        /// </summary>
        public PlotLayoutDocument(IReadOnlyList<SampleSpotDisplayModel> spotsToPlot,
            IReadOnlyList<SampleFlowPhase> phasesToPlot)
        {
            PlotControl p = new(spotsToPlot, phasesToPlot);
            ((p.DataContext as PlotVM)!).DisplayedChanged += ChangeDisplayed;
            Content = p;
        }

        public PlotLayoutDocument()
        {
            this.Title = "Plot";
            this.CanClose = true;
            PlotControl p = new();
            ((p.DataContext as PlotVM)!).DisplayedChanged += ChangeDisplayed;
            Content = p;
        }
        public void ChangeDisplayed(object sender, BoolEventArgs e)
        {
            this.OriginalPlotDisplayed = e.Flag;
        }
    }

}
