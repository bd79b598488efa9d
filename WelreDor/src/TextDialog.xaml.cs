/*
 * Asks the user for one line of text in a modal window and returns what was typed, or null when
 * the window is closed without pressing OK.
 */
using ScottPlot.WPF;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace WelreDor
{
    /// <summary>
    /// Interaction logic for TextDialog.xaml
    /// </summary>
    public partial class TextDialog : Window
    {
        public string ValidationRegex { get; set; }

        public static string Ask(string queryText, string validationRegex = null)
        {
            // Invoke runs the dialog on the UI thread and blocks the caller until it closes, so
            // Ask can be used from worker threads.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var diag = new TextDialog
                {
                    ValidationRegex = validationRegex
                };
                diag.QueryStringBlock.Text = queryText;
                diag.ShowDialog();

                return diag.DialogResult != true ? null : diag.UserInputBox.Text;
            });
        }

        public TextDialog()
        {
            InitializeComponent();
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            //check regex
            if (ValidationRegex != null)
            {
                //make sure regex is matched
                if (!Regex.IsMatch(UserInputBox.Text, ValidationRegex))
                {
                    MessageBox.Show("Input Does Not Match Validation");
                    return;
                }
            }
            // Setting DialogResult on a modal window ends ShowDialog, which is what lets Ask read
            // the result and the text.
            DialogResult = true;
            this.Close();
        }
    }
}
