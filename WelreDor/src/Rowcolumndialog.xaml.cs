/*
 * Shows a modal window bound to its own row and column counts and returns the counts to the caller
 * only when OK closes it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace WelreDor
{
    /// <summary>
    /// Interaction logic for RowColumnDialog.xaml
    /// </summary>
    public partial class RowColumnDialog : Window
    {
        /// <summary>
        /// Yields (rows, columns) after OK; any other close leaves ShowDialog false, giving null.
        /// </summary>
        public static (int Row, int Col)? Ask()
        {
            var dialog = new RowColumnDialog();
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                return (dialog.NRow, dialog.NCol);
            }
            return null;
        }

        public int NRow { get; set; } = 12;
        public int NCol { get; set; } = 12;

        public RowColumnDialog()
        {
            InitializeComponent();
            // Being its own binding source lets the text boxes edit NRow and NCol, both starting
            // at 12.
            DataContext = this;
        }

        public void OKButtonClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
