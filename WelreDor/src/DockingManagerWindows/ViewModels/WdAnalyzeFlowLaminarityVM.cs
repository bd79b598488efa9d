/*
 * Lets the user pick .mov videos and reads their frames in sorted order on a background task. For
 * each pixel column it reduces a band of rows around the frame's middle to one sample per frame,
 * giving one intensity curve per column. Each curve is baseline-corrected, then
 * ComputeRelativeFlowrate fits its rising edge to get an injection delay and a slope relative to
 * the plateau. Back on the UI thread the delays are plotted and the spread of flowrates goes into
 * the title. Avaliable and Progress tell the view when a run is busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Win32;
using OpenCvSharp;
using ScottPlot;
using System.Windows.Media.Imaging;
using MathNet.Numerics.LinearRegression;
using MathNet.Numerics.Statistics;

namespace WelreDor.DockingManagerWindows.ViewModels
{
    public partial class WdAnalyzeFlowLaminarityVM : ObservableObject
    {
        [ObservableProperty]
        private BitmapSource? displayImage;

        [ObservableProperty]
        private ScottPlot.Plot dataPlot = new ScottPlot.Plot();

        [ObservableProperty]
        private bool avaliable = true;

        [ObservableProperty]
        private double progress = 100;

        /// <summary>
        /// Marked unsafe because frame pixels are read through a raw byte pointer.
        /// </summary>
        [RelayCommand]
        public unsafe void LoadImage()
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "Video Files (*.mov)|*.mov";
            dialog.Multiselect = true;

            List<double> injectionDelays;
            List<double> relativeFlowrates;
            List<List<double>> results;
            if (dialog.ShowDialog() == true)
            {
                injectionDelays=new List<double>();
                relativeFlowrates = new List<double>();
                results = new List<List<double>>();
                var flst = dialog.FileNames.ToList();
                // Sorted by name, so frames are appended in file-name order and each column's
                // curve runs across all files as one time series.
                flst.Sort();
                // Cleared here and restored only in the finally block below, so it stays false for
                // the whole run.
                this.Avaliable = false;
                this.Progress = 0;
                Task.Run(() =>
                {
                    try
                    {
                        Mat frame = new Mat();
                        int frameIndex = 0;
                        foreach (var fn in flst)
                        {
                            using (VideoCapture cap = new VideoCapture(fn))
                            {
                                while (true)
                                {
                                    using Mat _frame = new Mat();
                                    cap.Read(_frame);
                                    
                                    if (_frame.Empty())
                                    {
                                        break;
                                    }
                                    frameIndex++;
                                    // Keeps only channel 0 in place; OpenCV decodes video as BGR,
                                    // so this is the blue channel.
                                    Cv2.ExtractChannel(_frame, _frame, 0);
                                    // The per-column lists are sized from the first frame's width;
                                    // later frames are read with their own width.
                                    if (results.Count == 0)
                                    {
                                        _frame.CopyTo(frame);
                                        for (int i = 0; i < _frame.Width; i++)
                                        {
                                            results.Add(new List<double>());
                                        }
                                    }
                                    // Indexing row * Width + column treats the extracted frame as
                                    // a continuous 8-bit single-channel buffer.
                                    var ptr = _frame.DataPointer;
                                    for (int j = 0; j < _frame.Width; j++)
                                    {
                                        results[j].Add(0);
                                        // Sums rows Height/2-8 through Height/2+6 of column j into
                                        // the newest sample; for a 480-high frame that is rows 232
                                        // to 246.
                                        for (int i = -8; i < 7; i++)
                                        {
                                            results[j][results[j].Count - 1] += ptr[(i + _frame.Height / 2) * _frame.Width + j];
                                        }
                                        results[j][results[j].Count - 1]/=15;
                                    }
                                    
                                    // Assumes 480 frames per file, so with two files frame 480
                                    // reports 50%.
                                    this.Progress = 100.0 * frameIndex / (flst.Count * 480);
                                }
                            }
                        }
                        // Subtracts each curve's mean of its first 40 samples, so the level before
                        // injection sits near zero.
                        for (int i = 0; i < results.Count; i++)
                        {
                            var baseline = results[i].Take(40).Average();
                            for (int j = 0; j < results[i].Count; j++)
                            {
                                results[i][j] -= baseline;
                            }
                        }
                        // Results keep column order, so the index in injectionDelays is the pixel
                        // column.
                        foreach (var item in results)
                        {
                            var (injectionDelay, relativeFlowrate) = ComputeRelativeFlowrate(item);
                            injectionDelays.Add(injectionDelay);
                            relativeFlowrates.Add(relativeFlowrate);   
                        }

                    }
                    catch (Exception ex)
                    {
                        injectionDelays.Clear();
                        relativeFlowrates.Clear();
                        Application.Current.Dispatcher.Invoke(() => MessageBox.Show(ex.Message));
                    }
                    finally
                    {
                        // Runs even when processing threw, in which case the lists were emptied
                        // and nothing is plotted; bound properties are set through the dispatcher
                        // because this code runs on a pool thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (relativeFlowrates.Count == 0)
                            {
                                this.Avaliable = true;
                                this.Progress = 100;
                                return;
                            }
                            Plot temp= new Plot();
                            
                            // Plots delay against column index with unit spacing.
                            temp.Add.Signal(injectionDelays);
                            temp.Axes.AutoScale();

                            var (u,r) = relativeFlowrates.MeanStandardDeviation();
                            // CV is the sample standard deviation over the mean, and ED is min
                            // over max; flowrates 0.9, 1.0 and 1.1 give CV=10.00% and ED=81.82%.
                            temp.Title($"CV={100 * r / u:F2}%, ED={100 * relativeFlowrates.Min() / relativeFlowrates.Max():F2}%");
                            // A new Plot is assigned rather than the old one changed, so the
                            // property change notification fires.
                            this.DataPlot = temp;

                            this.Avaliable = true;
                            this.Progress = 100;
                        });
                    }
                });


            }
        }

        private static (double, double) ComputeRelativeFlowrate(IReadOnlyList<double> curveData)
        {
            double baseline = curveData.Take(40).Average();
            // Takes the largest 40-sample moving sum divided by 40 as the plateau level; starting
            // at 0 means a curve never above zero yields 0. Curves need at least 40 samples.
            var n = 40;
            var smoothAvg = 0.0;
            double maxAvg = 0.0;
            for (int i = 0; i < n; i++)
            {
                smoothAvg += curveData[i];
            }
            maxAvg = Math.Max(maxAvg, smoothAvg);
            for (int i = n; i < curveData.Count; i++)
            {
                smoothAvg += curveData[i];
                smoothAvg -= curveData[i - n];
                maxAvg = Math.Max(maxAvg, smoothAvg);
            }
            maxAvg /= n;


            // Scans 20-sample window sums; checked before each update, the window covers samples
            // i-20 to i-1, centred at i-10. With maxAvg 100, lowerL is the first centre where the
            // window sum reaches 600, and upperR is the last centre where it is at most 1200.
            int n2 = 20;

            double swl = 0;
            var lowThreshold = 0.30 * maxAvg * n2;
            var highThreshold = 0.60 * maxAvg * n2;

            var lowerL = curveData.Count;
            var upperR = 0;
            for (int i = 0; i < n2; i++)
            {
                swl += curveData[i];
            }
            for (int i = n2; i < curveData.Count; i++)
            {
                if (swl >= lowThreshold)
                {
                    lowerL = Math.Min(lowerL, i - n2 / 2);
                }
                if (swl <= highThreshold)
                {
                    upperR = Math.Max(upperR, i - n2 / 2);
                }
                swl += curveData[i];
                swl -= curveData[i - n2];
            }
            var dataToFit = curveData.Skip(lowerL).Take(upperR - lowerL).ToArray();
            // Fits value against sample index between lowerL and upperR; Item1 is the intercept
            // and Item2 the slope.
            var fitResult = SimpleRegression.Fit(Enumerable.Range(lowerL, dataToFit.Length).Select(x => (double)x).ToArray(), dataToFit);
            // The delay is where the fitted line crosses zero: intercept -500 and slope 10 give
            // frame 50, and with maxAvg 100 the relative flowrate is 0.1 of the plateau per frame.
            var injectionDelay = -fitResult.Item1 / fitResult.Item2;
            var relativeFlowrate = fitResult.Item2/maxAvg;
            return (injectionDelay, relativeFlowrate);
        }
    }
}
