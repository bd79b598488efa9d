/*
 * Static extension helpers that open modal windows: one hosts any user control, one lays out
 * plots, and two open the experiment setup editor over a shared setup dictionary. The setup
 * helpers go through ShowInDialog, whose true result depends on the control exposing a
 * CloseButton. EditToPassAllValidation first stamps the time and save path into the dictionary. It
 * then repeats dialog and validation until every field that is not ignored passes, or the user
 * gives up.
 */
using WeltaDor;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using static System.Collections.Specialized.BitVector32;
using static System.Net.Mime.MediaTypeNames;

namespace WelreDor
{
    public static class UIToolExtentions
    {
        /// <summary>
        /// Gives window with input control and title
        /// </summary>
        /// <param name="control">control to put into window</param>
        /// <param name="title">title of window</param>
        /// <param name="width">width of window, throws error if less than 0</param>
        /// <param name="height">height of window, throws error if less than 0</param>
        /// <returns>The close button pressed, useful for custom defined UI elements with the CloseButton definition </returns>
        public static bool? ShowInDialog(this UserControl control, string title, int width = 800, int height = 600)
        {
            //create a new window with title (as of now only 1 window at a time frees RAM, should not be reusable)
            var wind = new Window
            {
                Title = title,
                Width = width,
                Height = height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = control
            };

            //Use Reflection to check for CloseButton defined on control (is custom defined variable)
            bool? completeClicked = false;
            // Reflection finds a public CloseButton property by name; a control without one, or
            // one whose value is not a Button, can only be closed from the window frame, so the
            // result stays false.
            if (control.GetType().GetProperty("CloseButton")?.GetValue(control) is Button closeButton)
            {
                // A handler earlier in the chain can set Handled to keep the window open, for
                // example when its own checks fail.
                closeButton.Click += (s, e) =>
                {
                    //if event unhandled set flag and close
                    if (!e.Handled)
                    {
                        completeClicked = true;
                        wind.Close();
                    }
                };
            }

            //prompt dialog from user
            wind.ShowDialog();

            // Stays false when the window is closed any other way than through CloseButton.
            return completeClicked;
        }

        /// <summary>
        /// Render plots in plotList in a grid layout, it is proposed so that load is evenly distributed (asynchronously might be better?)
        /// </summary>
        /// <param name="plots">list of plots</param>
        /// <param name="title">title of resulting window</param>
        public static void ShowPlots(this IEnumerable<ScottPlot.Plot> plots, string title = "")
        {
            //create a scroll viwer with all the laid out plots in order of plotList
            var scroll = new ScrollViewer
            {
                Content = new WrapPanel()
                {
                },
            };

            //packed into window
            var wind = new Window
            {
                Title = title,
                Content = scroll,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            //get wrap panel
            var wrapPanel = (WrapPanel)scroll.Content;

            //create plot containers
            foreach (var p in plots)
            {
                // Each plot gets a fixed 500 by 500 host, so the WrapPanel packs as many per row
                // as the window width allows and the ScrollViewer scrolls the rest; an empty
                // sequence gives an empty window.
                var plotControl = new ScottPlot.WPF.WpfPlot()
                {
                    Height = 500,
                    Width = 500
                };
                wrapPanel.Children.Add(plotControl);

                //reset data representation
                plotControl.Reset(p);
            }
            //prompt window
            wind.ShowDialog();
        }

        /// <summary>
        /// Prompts user for filling and checking of feilds, Only call on uninitialized dictionary with default values
        /// </summary>
        /// <param name="dataSource">the paramater value dictionary with default values</param>
        /// <returns>true if there are no errors at the end of the prompt or after retying prompt</returns>
        public static bool EditToPassAllValidation(this IDictionary<ExperimentSetupEntry, string> dataSource)
        {
            //assumes dictionary has the default values? or are filled by the user

            var dt = DateTime.Now;

            //const the date and time now
            dataSource[(ExperimentSetupEntry)"ExperimentDatetime"] = dt.ToString("s");

            // A null username falls back to a placeholder so the path below still gets a folder
            // name.
            var username = dataSource[(ExperimentSetupEntry)"Username"] ?? "User Unspecified";
            var experimentName = dataSource[(ExperimentSetupEntry)"ExperimentName"];
            // The leading space keeps the experiment name apart from the time stamp, and a missing
            // name adds nothing.
            experimentName = experimentName == null ? "" : " " + experimentName;
            //gives the save path, if invalid display it on error
            var expsavepath = dataSource[(ExperimentSetupEntry)"MasterDataDirectory"] + username + "\\" + dt.ToString("yyyy") + dt.ToString("MM") + "\\" +
                dt.ToString("yyyy") + dt.ToString("MM") + dt.ToString("dd") + "-" + dt.ToString("HHmm") + experimentName;
            // The path is MasterDataDirectory, then the username, then a yyyyMM folder, then
            // yyyyMMdd-HHmm plus the name; the directory is joined with no separator, so it needs
            // its own trailing backslash. This path and the time stamp are computed once, before
            // any dialog, and retries never recompute them.
            dataSource[(ExperimentSetupEntry)"SavePath"] = expsavepath;
            //prompts the user for experiment setups
            var valid = new ExperimentSetupControl(dataSource).ShowInDialog("Experiment Setups", 1000, 600);

            // The loop only runs while the latest dialog was confirmed through CloseButton; a
            // first dialog closed any other way skips it and the method returns false.
            for (; valid == true;)
            {
                //get error fields PFS names
                var invalidFields = new List<ExperimentSetupEntry>();

                //iterate validation field
                foreach (var keyVal in dataSource)
                {
                    //skip explictly ignored fields
                    if (keyVal.Key.Editability == ExperimentSetupEntry.EditabilityType.IGNORE)
                        continue;
                    // Each entry checks its own value, so all fields are validated again on every
                    // pass, not only the ones that failed before.
                    if (keyVal.Key.Validate(keyVal.Value) == false)
                    {
                        invalidFields.Add((ExperimentSetupEntry)keyVal.Key.CodeName);
                    }
                }
                // With no failures the loop breaks and the method returns true.
                if (invalidFields.Count > 0)
                {
                    //ask if user wants to proceeed
                    var errorStr = new StringBuilder();
                    errorStr.AppendLine("Following are invalid, continue to fill in or abort");
                    errorStr.AppendLine();
                    foreach (var errDisp in invalidFields)
                        errorStr.AppendLine(errDisp.CodeName);
                    var result = MessageBox.Show(errorStr.ToString(), "Setup Fields Invalid", MessageBoxButton.OKCancel);
                    // OK reopens the editor limited to the failing fields; Cancel stops with
                    // false.
                    if (result == MessageBoxResult.Cancel)
                    {
                        //return to histoslice callee
                        return false;
                    }
                    else
                    {
                        //retry validation
                        valid = new ExperimentSetupControl(dataSource)
                        {
                            OnlyInvalidFields = true
                        }.ShowInDialog("Experiment Setups", 1000, 600);

                        //try again is another error arises
                        if(valid != true)
                        {
                            // Closing the retry dialog without confirming counts as giving up.
                            return false;
                        }
                        // The new values go through the full validation pass again.
                        continue;
                    }
                }
                break; 
            };

            //should exit the loop normally or because of errors otherwise
            return valid == true;
        }

        /// <summary>
        /// Show the experiment setup parameters to user, using filled dictionaries
        /// </summary>
        /// <param name="dataSource">The setup data, values are not directly editable</param>
        public static void EditInDialog(this IDictionary<ExperimentSetupEntry, string> dataSource, bool isReadOnly =  false, bool isAnalyzing = false)
        {
            // The dialog result is discarded, so callers cannot tell whether the user confirmed.
            new ExperimentSetupControl(dataSource)
            {
                IsReadOnly = isReadOnly,
                IsAnalyzingData = isAnalyzing
            }.ShowInDialog("Experiment Setups", 1000, 600);
        }
    }
}
