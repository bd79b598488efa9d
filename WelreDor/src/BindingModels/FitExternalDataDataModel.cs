/*
 * Loads a table of response curves from a CSV file, with one column per analyte concentration
 * sharing a time column, plus an optional second table of reference curves with the same column
 * layout, and fits binding models to them through BasicBindingDataModel. Every command resets the
 * kinetic properties to NaN, rebuilds the shared lists, and ends in RefreshPlot, which draws a
 * fresh Plot and then calls ComputeRMSD. The lists xs, concs, signals, reference and fittedSignals
 * form one shared state: curve i in each list belongs to concs[i], and point j of each curve
 * belongs to time xs[j]. A list whose curve count differs from the concentration count is not
 * drawn or scored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.Optimization;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.Plottables;

using System.Linq;
using System.Windows;
namespace WelreDor.BindingModels
{
    public partial class FitExternalDataDataModel :ObservableObject
    {

        /// <summary>
        /// Time points, shifted so the first one is zero; every curve in the lists below is indexed
        /// in step with this list.
        /// </summary>
        readonly List<double> xs = new();
        /// <summary>
        /// Concentrations from the data header, in column order; the legend multiplies them by 1e9
        /// and labels them nM.
        /// </summary>
        readonly List<double> concs = new();
        /// <summary>
        /// One measured curve per concentration, filled column by column from the data file.
        /// </summary>
        readonly List<List<double>> signals = new();
        /// <summary>
        /// Optional reference curves, one per column of the reference file; used only when their
        /// count matches the concentration count.
        /// </summary>
        readonly List<List<double>> reference = new();
        /// <summary>
        /// Model curves unpacked from the last fit; cleared by each fit and by LoadData, but not by
        /// LoadReference.
        /// </summary>
        readonly List<List<double>> fittedSignals = new();

        /// <summary>
        /// Root mean square difference between measured and reference curves; NaN when the curve
        /// counts differ.
        /// </summary>
        [ObservableProperty]
        double rmsdReference=double.NaN;

        [ObservableProperty]
        double rmsdFitted = double.NaN;

        /// <summary>
        /// Kon and Koff are stored as powers of ten of the fitted parameters; NaN marks that the
        /// last command produced no rate.
        /// </summary>
        [ObservableProperty]
        double kon = double.NaN;

        [ObservableProperty]
        double koff = double.NaN;

        [ObservableProperty]
        double kd = double.NaN;

        /// <summary>
        /// RefreshPlot shows the title only when this is not NaN, so fits that leave it unset draw
        /// no title.
        /// </summary>
        [ObservableProperty]
        double rmax = double.NaN;

        /// <summary>
        /// Replaced by a new instance on every refresh, so the generated property change lets the
        /// view pick up the new plot.
        /// </summary>
        [ObservableProperty]
        Plot plot = new();
        /// <summary>
        /// Pools the squared differences of all curves into one mean rather than averaging per
        /// curve; two points with differences 3 and 4 give sqrt((9+16)/2) ≈ 3.54. Curves are
        /// compared point by point, so each compared curve is taken to have as many points as its
        /// measured curve.
        /// </summary>
        private void ComputeRMSD()
        {
            // With no measured curves nothing is recomputed and the previous values stay.
            if(signals.Count > 0)
            {
                if(signals.Count == reference.Count)
                {
                    double rmsd = 0;
                    int count = 0;
                    //compute rmsd between reference and signals
                    for (int j = 0; j < signals.Count; j++)
                    {
                        for (int i = 0; i < signals[j].Count; i++)
                        {
                            double diff = signals[j][i] - reference[j][i];
                            rmsd += diff * diff;
                            count++;
                        }
                    }
                    rmsd /= count;
                    RmsdReference = Math.Sqrt(rmsd);
                }
                else
                {
                    RmsdReference = double.NaN;
                }
                if(signals.Count == fittedSignals.Count)
                {
                    double rmsd = 0;
                    int count = 0;
                    //compute rmsd between fitted signals
                    for (int j = 0; j < signals.Count; j++)
                    {
                        for (int i = 0; i < signals[j].Count; i++)
                        {
                            double diff = signals[j][i] - fittedSignals[j][i];
                            rmsd += diff * diff;
                            count++;
                        }
                    }
                    rmsd /= count;
                    RmsdFitted = Math.Sqrt(rmsd);
                }
                else
                {
                    RmsdFitted = double.NaN;
                }
            }
        }
       
        /// <summary>
        /// Builds a fresh plot each time instead of editing the old one, then updates the error
        /// values, so every command that changes the lists ends here.
        /// </summary>
        private void RefreshPlot()
       
        {
            Plot plt = new();
            for (int i = 0; i < concs.Count; i++)
            {
                // Reference curves are thin black lines, drawn before the measured curve.
                if(reference.Count == concs.Count)
                {
                    var plot_ref=   plt.Add.SignalXY(xs.ToArray(), reference[i].ToArray());
                    plot_ref.LineWidth = 1;
                    plot_ref.Color = Colors.Black;
                }
                var plot_fit=plt.Add.SignalXY(xs.ToArray(), signals[i].ToArray());
                // For example, a concentration of 5e-8 becomes the label 50.00nM.
                plot_fit.LegendText = (concs[i] * 1e9).ToString("F2") + "nM";
                plot_fit. LineWidth = 2;
                if (fittedSignals.Count == concs.Count)
                {
                    var plot_fit_fit=plt.Add.SignalXY(xs.ToArray(), fittedSignals[i].ToArray());
                    plot_fit_fit.LineWidth = 3;
                    plot_fit_fit.LinePattern = LinePattern.Dotted;
                    // The dotted fit takes the colour the plot gave the measured curve just added,
                    // pairing each fit with its data.
                    plot_fit_fit.Color = plot_fit.Color;
                }

            }

            // A draggable marker at half the last time point; with xs running from 0 to 200 it
            // sits at 100. xs.Last throws on an empty list, so this needs loaded data.
            var vline = plt.Add.VerticalLine(xs.Last() / 2, 2);
            vline.Color = Colors.Black;
            vline.IsDraggable = true;
            if (!double.IsNaN(Rmax))
            {
                plt.Title($"Kon={this.Kon:E2}, Koff={this.Koff:E2}, Kd={this.Kd:E2}, Rmax={this.Rmax:E2}");
            }

            plt.Grid.IsVisible = false;

            Plot = plt;

            // Runs after the plot is set so the error values match the lists just drawn.
            ComputeRMSD();

        }


        [RelayCommand]
        private void LoadData()
        {
            try
            {

                //CSV File read

                OpenFileDialog ofd = new OpenFileDialog();

                ofd.Filter = "*.csv|*.csv";

                if (ofd.ShowDialog() == true)
                {
                    
                    using (var stream = new StreamReader(ofd.FileName))
                    {
                        // All results and all five lists are reset before parsing, so a new data
                        // file also discards any loaded reference curves and the previous fit.
                        Kon=double.NaN;
                        Koff=double.NaN;
                        Kd = double.NaN;
                        Rmax = double.NaN;

                        xs.Clear();
                        concs.Clear();
                        signals.Clear();
                        reference.Clear();
                        fittedSignals.Clear();
                        //read header
                        string? line = stream.ReadLine();
                        // Header: the first cell is skipped and each further cell is parsed as one
                        // concentration, creating one empty curve for it.
                        string[] words = line.Split(',');

                        for (int i = 1; i < words.Length; i++)
                        {
                            concs.Add(double.Parse(words[i]));
                            signals.Add(new List<double>());
                        }
                        line = stream.ReadLine();
                        while (line != null)
                        {
                            // Each row: the first cell is the time, the rest are signals in header
                            // column order; double.Parse follows the current culture.
                            words = line.Split(',');
                            xs.Add(double.Parse(words[0]));
                            for (int i = 1; i < words.Length; i++)
                            {
                                signals[i - 1].Add(double.Parse(words[i]));
                            }
                            line = stream.ReadLine();
                        }
                        // Shifts time so it starts at zero; times 12, 13, 14 become 0, 1, 2.
                        double x0=xs[0];
                        for (int i = 0; i < xs.Count; i++)
                        {
                            xs[i] -= x0;
                        }
                        RefreshPlot();
                    }
                }
            }
            catch
            {
                // Any failure from the dialog, parsing or plotting lands here with one generic
                // message.
                MessageBox.Show("File Read Error");
            }

        }


        [RelayCommand]
        private void LoadReference()
        {
            try
            {
                //CSV File read

                OpenFileDialog ofd = new OpenFileDialog();

                ofd.Filter = "*.csv|*.csv";

                if (ofd.ShowDialog() == true)
                {

                    using (var stream = new StreamReader(ofd.FileName))
                    {

                        Kon = double.NaN;
                        Koff = double.NaN;
                        Kd = double.NaN;
                        Rmax = double.NaN;
                        // Only the reference list is replaced; measured data and any fitted curves
                        // stay.
                        reference.Clear();
                        //read header
                        string? line = stream.ReadLine();
                        // Only the header's column count is used, to create one reference curve
                        // per column.
                        string[] words = line.Split(',');

                        for (int i = 1; i < words.Length; i++)
                        {
                            reference.Add(new List<double>());
                        }
                        line = stream.ReadLine();
                        while (line != null)
                        {
                            // The first cell of each row is ignored; reference points are drawn
                            // against the times in xs from the data file.
                            words = line.Split(',');

                            for (int i = 1; i < words.Length; i++)
                            {
                                reference[i - 1].Add(double.Parse(words[i]));
                            }
                            line = stream.ReadLine();
                        }
                        if (reference.Any(r => r.Count != xs.Count))
                        {
                            reference.Clear();
                            MessageBox.Show("File Read Error");
                        }
                        RefreshPlot();
                    }
                }
            }
            catch
            {
                MessageBox.Show("File Read Error");
            }
        }

        [RelayCommand]
        private void FitData()
        {
            try
            {
               
                //Model fitting
                Kon = double.NaN;
                Koff = double.NaN;
                Kd = double.NaN;
                Rmax = double.NaN;

                // The last argument is half the point count, rounded down by integer division: 201
                // points give 100. Every fit command passes the same value.
                NonlinearMinimizationResult result = BasicBindingDataModel.LMFitAll(xs, signals, concs,xs.Count/2);

                // The first two fitted parameters are raised as powers of ten, so a parameter of 5
                // gives Kon = 1e5.
                Kon = Math.Pow(10, result.MinimizingPoint[0]);
                Koff = Math.Pow(10, result.MinimizingPoint[1]);
                // Affinity from the rate ratio: Koff 1e-3 and Kon 1e5 give Kd 1e-8.
                Kd = Koff / Kon;
                Rmax = result.MinimizingPoint[2];


                fittedSignals.Clear();
                // MinimizedValues is read as one flat array, concentration by concentration: with
                // 100 time points, curve 1 point 5 is element 105.
                for (int i = 0; i < concs.Count; i++)
                {
                    fittedSignals.Add(new List<double>());
                    for (int j = 0; j < xs.Count; j++)
                    {
                        fittedSignals[i].Add(result.MinimizedValues[i * xs.Count + j]);
                    }
                }
                RefreshPlot();
            }
            catch (Exception ex)
            {
                // The exception text is shown so the user sees why the fit failed; properties not
                // yet assigned stay NaN.
                MessageBox.Show("Fitting Error: " + ex.Message);
            }

        }

        [RelayCommand]
        private void FitSeperate()
        {
            try
            {
                
                //Model fitting
                Kon = double.NaN;
                Koff = double.NaN;
                Kd = double.NaN;
                Rmax = double.NaN;

                // Same unpacking as FitData, with the parameters taken from LMFitSeperate instead.
                NonlinearMinimizationResult result = BasicBindingDataModel.LMFitSeperate(xs, signals, concs,xs.Count/2);

                Kon = Math.Pow(10, result.MinimizingPoint[0]);
                Koff = Math.Pow(10, result.MinimizingPoint[1]);
                Kd = Koff / Kon;
                Rmax = result.MinimizingPoint[2];


                fittedSignals.Clear();
                for (int i = 0; i < concs.Count; i++)
                {
                    fittedSignals.Add(new List<double>());
                    for (int j = 0; j < xs.Count; j++)
                    {
                        fittedSignals[i].Add(result.MinimizedValues[i * xs.Count + j]);
                    }
                }
                RefreshPlot();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fitting Error: " + ex.Message);
            }

        }
        [RelayCommand]
        private void FitDissociation()
        {
            try
            {
                Kon = double.NaN;
                Koff = double.NaN;
                Kd = double.NaN;
                Rmax = double.NaN;

                // Only the model curves are kept from this fit; the kinetic properties stay NaN,
                // so the plot title is hidden.
                NonlinearMinimizationResult result = BasicBindingDataModel.LMFitDissocitaion(xs, signals, concs,xs.Count/2);


                fittedSignals.Clear();
                for (int i = 0; i < concs.Count; i++)
                {
                    fittedSignals.Add(new List<double>());
                    for (int j = 0; j < xs.Count; j++)
                    {
                        fittedSignals[i].Add(result.MinimizedValues[i * xs.Count + j]);
                    }
                }
                RefreshPlot();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fitting Error: " + ex.Message);
            }
        }
        [RelayCommand]
        private void FitAssociation()
        {
            try
            {
                Kon = double.NaN;
                Koff = double.NaN;
                Kd = double.NaN;
                Rmax = double.NaN;

                // Like FitDissociation, this keeps only the model curves and leaves the kinetic
                // properties NaN.
                NonlinearMinimizationResult result = BasicBindingDataModel.LMFitAssociation(xs, signals, concs, xs.Count / 2);


                fittedSignals.Clear();
                for (int i = 0; i < concs.Count; i++)
                {
                    fittedSignals.Add(new List<double>());
                    for (int j = 0; j < xs.Count; j++)
                    {
                        fittedSignals[i].Add(result.MinimizedValues[i * xs.Count + j]);
                    }
                }
                RefreshPlot();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fitting Error: " + ex.Message);
            }
        }
        [RelayCommand]
        private void FitAssociation2()
        {
            try
            {
                Kon = double.NaN;
                Koff = double.NaN;
                Kd = double.NaN;
                Rmax = double.NaN;

                // This fit returns the flat curve values directly, indexed the same way as
                // MinimizedValues.
                var result = BasicBindingDataModel.LMFitAssociation2(xs, signals, concs, xs.Count / 2);


                fittedSignals.Clear();
                for (int i = 0; i < concs.Count; i++)
                {
                    fittedSignals.Add(new List<double>());
                    for (int j = 0; j < xs.Count; j++)
                    {
                        fittedSignals[i].Add(result[i * xs.Count + j]);
                    }
                }
                RefreshPlot();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fitting Error: " + ex.Message);
            }
        }
    }
}
