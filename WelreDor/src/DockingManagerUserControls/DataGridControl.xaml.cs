/*
 * Panel around the spot data grid: its data model is read from the ExperimentLayoutDocument set as
 * data context, and its handlers sort the grid by name or raise the mark rating of every spot
 * across all sample spot groups.
 */
using System.Windows;
using System.Windows.Controls;
using WelreDor.DockingManagerDataModels;

namespace WelreDor.DockingManagerUserControls
{
    public partial class DataGridControl : UserControl
    {
         public DataGridControl()
        {
            InitializeComponent();
        }

         public SPRiExperimentDataModel ExperimentDataModel
         {
             get
             {
                 var doc = DataContext as ExperimentLayoutDocument;
                 return doc?.ExperimentDataModel;
             }
         }

        private void SortByNameClick(object sender, RoutedEventArgs e)
        {
            SpriDataGrid.SortByName();
        }

        private void MarkAllSpots(object sender, RoutedEventArgs e)
        {
            if (ExperimentDataModel == null)
            {
                return;
            }

            foreach (var spotGroup in ExperimentDataModel.SampleSpotGroups)
            {
                foreach (var spot in spotGroup)
                {
                    // Only ratings of zero or more are raised, so 0 becomes 1 and 2 becomes 3,
                    // while -1 stays -1.
                    if (spot.UserMarkRating >= 0)
                    {
                        spot.UserMarkRating += 1;
                    }
                }
            }
            
            ExperimentDataModel.RefreshData();
        }
    }

    
}
