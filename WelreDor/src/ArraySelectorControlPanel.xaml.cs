/*
 * Control panel of the array selector: buttons bound to the ArraySelectorDataModel commands it
 * inherits as DataContext, the display settings, and two handlers. One moves the selected spots
 * by one full-size pixel in the direction given by the button's Tag; the other opens
 * ArrayNameEditor on the spots' row by column names and writes the names back when it is closed
 * with its Close button.
 */
using System.Windows;
using System.Windows.Controls;


namespace WelreDor
{
    public partial class ArraySelectorControlPanel : UserControl
    {
        

        public ArraySelectorControlPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Tag "dx,dy" in full-size pixels; grid corners use the same 2448-unit space, so one step
        /// is 1/2448 of the image.
        /// </summary>
        private void MoveSelectedSpots_Click(object sender, RoutedEventArgs e)
        {
            var d = ((string)((Button)sender).Tag).Split(',');
            (DataContext as ArraySelectorDataModel)?.SelectedSpotsMoveDeltaCommand.Execute(new OpenCvSharp.Point2d(int.Parse(d[0]) / 2448.0, int.Parse(d[1]) / 2448.0));
        }

        private void EditNames_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ArraySelectorDataModel model || model.SampleSpots is null)
                return;
            int nr = model.SampleSpots.GetLength(0), nc = model.SampleSpots.GetLength(1);
            var editor = new ArrayNameEditor(nr, nc);
            for (int r = 0; r < nr; r++)
                for (int c = 0; c < nc; c++)
                    if (model[r, c] is not null)
                        editor.AllCellModels[r, c].Name = model[r, c].Name;
            if (editor.ShowInDialog("Edit Spot Names") != true)
                return;
            for (int r = 0; r < nr; r++)
                for (int c = 0; c < nc; c++)
                    if (model[r, c] is not null)
                        model[r, c].Name = editor.AllCellModels[r, c].Name;
            model.RefreshImageCommand.Execute(null);
        }
    }
}
