/*
 * Scans a set of molecules once, sorting their molecular weight and keyed extra values into
 * numeric lists and label lists, then turns each list into a ScottPlot plot. The plots are
 * published through observable properties so a bound view can redraw them. Each histogram's x-axis
 * is cut back to the range of bins that hold a meaningful share of the data. Each pie chart groups
 * equal labels into slices and rotates the slice labels to follow the circle. Compute may be
 * called again, and it replaces the plots that have enough data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using ScottPlot;

namespace WeltaDor.Chemistry
{
    public partial class LibraryStatistics : ObservableObject
    {
        #region Observable property(s)

        /// <summary>
        /// Number of molecules passed to the latest Compute call, counting ones whose data was
        /// skipped. It also sets the label threshold for the pie charts.
        /// </summary>
        [ObservableProperty]
        private int count;

        /// <summary>
        /// Each plot field starts as an empty Plot, so a bound view never sees null. The toolkit
        /// generates the public property, which raises change notification when Compute assigns a
        /// new plot.
        /// </summary>
        [ObservableProperty]
        private Plot molecularWeightsPlot = new Plot();

        [ObservableProperty]
        private Plot aLogPPlot = new Plot();

        [ObservableProperty]
        private Plot hba = new Plot();

        [ObservableProperty]
        private Plot hbd = new Plot();

        [ObservableProperty]
        private Plot rotatableBound = new Plot();

        [ObservableProperty]
        private Plot pieTargets = new Plot();

        [ObservableProperty]
        private Plot pieIndications = new Plot();

        [ObservableProperty]
        private Plot piePathways = new Plot();

        #endregion

        /// <summary>
        /// Builds fixed-width bins from min, with bins[i] holding each bin's left edge, and counts
        /// the values into them. Values outside the range are clamped into the end bins instead of
        /// being dropped. For example, with min 0, width 10 and 5 bins, 23 counts in bin 2, -3 in
        /// bin 0, and 57 (index 5) in bin 4. With binCount zero, any value makes the counts index
        /// fail.
        /// </summary>
        public static (double[] bins, double[] counts) GetHistogramData(IEnumerable<double> data, double min, double binWidth, int binCount)
        {
            double[] bins = new double[binCount];

            for (int i = 0; i < binCount; i++)
            {
                bins[i] = min + (i * binWidth);
            }

            double[] counts = new double[binCount];

            foreach (double value in data)
            {
                // clip to range
                if (value < min)
                {
                    counts[0] += 1;
                    continue;
                }

                // Truncation toward zero is correct here because value is at least min at this
                // point, so the quotient is never negative.
                int bin = (int)((value - min) / binWidth);

                if (bin >= counts.Length)
                {
                    counts[counts.Length - 1] += 1;
                    continue;
                }

                counts[bin] += 1;
            }

            return (bins, counts);
        }

        /// <summary>
        /// mols is enumerated twice, once by Count() and again by the loop, so it must yield the
        /// same items each time.
        /// </summary>
        public void Compute(IEnumerable<Molecule> mols)
        {
            List<double> molecularWeights = new List<double>();
            List<double> ALogPs = new List<double>();
            List<double> Hbas = new List<double>();
            List<double> Hbds = new List<double>();
            List<double> RotatableBounds = new List<double>();
            List<string> Targets = new List<string>();
            List<string> Pathways = new List<string>();
            List<string> Indications = new List<string>();

            // Gather up parsed information from the all molecules.
            Count = mols.Count();

            foreach (var mol in mols)
            {
                // A molecule that throws partway through is skipped silently, but any values it
                // already added stay in the lists.
                try
                {
                    // Add molecular weights
                    if (!double.IsNaN(mol.MolWeight))
                        molecularWeights.Add(mol.MolWeight);

                    // Add Alogp
                    double _val = 0;

                    // Keys are matched exactly and unknown keys are ignored. Numeric values that
                    // fail to parse with the invariant culture are dropped. Text values are kept
                    // with duplicates, because the pie charts count how often each one occurs.
                    foreach (var info in mol.ExtraInfo)
                    {
                        switch (info.key)
                        {
                            case "ALogP":
                                if (double.TryParse(info.value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _val))
                                    ALogPs.Add(_val);
                                break;
                            case "HBA_Count":
                                if (double.TryParse(info.value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _val))
                                    Hbas.Add(_val);
                                break;
                            case "HBD_Count":
                                if (double.TryParse(info.value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _val))
                                    Hbds.Add(_val);
                                break;
                            case "RotatableBond":
                                if (double.TryParse(info.value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _val))
                                    RotatableBounds.Add(_val);
                                break;
                            case "Pathway":
                                Pathways.Add(info.value);
                                break;
                            case "Target":
                                Targets.Add(info.value);
                                break;
                            case "Indication":
                                Indications.Add(info.value);
                                break;
                        }
                    }

                }
                catch { }
            }

            // A histogram needs at least two values. With fewer, the property keeps its earlier
            // plot, which is the initial empty one unless an earlier call filled it.
            if (molecularWeights.Count > 1)
            {
                Plot plt = new Plot();

                var hist = ScottPlot.Statistics.Histogram.WithBinCount(200, molecularWeights);
                var plot = plt.Add.Histogram(hist);

                // Trims the x-axis to the bins holding at least a twentieth of the tallest count,
                // using integer division. xMax ends at the last qualifying bin. xMin ends at the
                // last non-qualifying bin before the first qualifying one. For example, maxCount
                // 100 gives a threshold of 5, and counts 1,2,8,50,3,7,0 give xMin = Bins[1] and
                // xMax = Bins[5]. When maxCount is below 20 the threshold is 0, so the whole range
                // is kept.
                int maxCount = hist.Counts.Max();
                double xMin = hist.Bins[0];
                double xMax = double.NaN;
                for (int i = 0; i < hist.Bins.Length; i++)
                {
                    if (hist.Counts[i] >= maxCount / 20)
                    {
                        xMax = hist.Bins[i];
                    }
                    else if (double.IsNaN(xMax))
                    {
                        xMin = hist.Bins[i];
                    }
                }
                plt.Axes.SetLimitsX(xMin, xMax);

                plt.XLabel("Molecular Weight");
                MolecularWeightsPlot = plt;
            }

            // Same 200-bin histogram and axis trimming as for molecular weight, applied to the
            // parsed ALogP values.
            if (ALogPs.Count > 1)
            {
                Plot plt = new Plot();

                var hist = ScottPlot.Statistics.Histogram.WithBinCount(200, ALogPs);
                var plot = plt.Add.Histogram(hist);

                int maxCount = hist.Counts.Max();
                double xMin = hist.Bins[0];
                double xMax = double.NaN;
                for (int i = 0; i < hist.Bins.Length; i++)
                {
                    if (hist.Counts[i] >= maxCount / 20)
                    {
                        xMax = hist.Bins[i];
                    }
                    else if (double.IsNaN(xMax))
                    {
                        xMin = hist.Bins[i];
                    }
                }
                plt.Axes.SetLimitsX(xMin, xMax);

                plt.XLabel("ALogP");
                ALogPPlot = plt;
            }

            // Counts are whole numbers, so bins one unit wide are drawn as bars at each bin
            // position, with the integer counts converted to double.
            if (Hbas.Count > 1)
            {
                Plot plt = new Plot();

                var hist = ScottPlot.Statistics.Histogram.WithBinSize(1, Hbas);
                var plot = plt.Add.Bars(hist.Bins, hist.Counts.Select(s => (double)s));

                int maxCount = hist.Counts.Max();
                double xMin = hist.Bins[0];
                double xMax = double.NaN;
                for (int i = 0; i < hist.Bins.Length; i++)
                {
                    if (hist.Counts[i] >= maxCount / 20)
                    {
                        xMax = hist.Bins[i];
                    }
                    else if (double.IsNaN(xMax))
                    {
                        xMin = hist.Bins[i];
                    }
                }
                // Both limits are shifted by half a bin width, using the same trimmed range as the
                // continuous histograms.
                plt.Axes.SetLimitsX(xMin - 0.5, xMax + 0.5);

                plt.XLabel("Hydrogen Bound Acceptor");
                Hba = plt;
            }

            // Same unit-width bar chart and trimming as for acceptors, applied to donor counts.
            if (Hbds.Count > 1)
            {
                Plot plt = new Plot();

                var hist = ScottPlot.Statistics.Histogram.WithBinSize(1, Hbds);
                var plot = plt.Add.Bars(hist.Bins, hist.Counts.Select(s => (double)s));

                int maxCount = hist.Counts.Max();
                double xMin = hist.Bins[0];
                double xMax = double.NaN;
                for (int i = 0; i < hist.Bins.Length; i++)
                {
                    if (hist.Counts[i] >= maxCount / 20)
                    {
                        xMax = hist.Bins[i];
                    }
                    else if (double.IsNaN(xMax))
                    {
                        xMin = hist.Bins[i];
                    }
                }
                plt.Axes.SetLimitsX(xMin - 0.5, xMax + 0.5);

                plt.XLabel("Hydrogen Bound Donner");
                Hbd = plt;
            }

            // Same unit-width bar chart and trimming again, applied to rotatable bond counts.
            if (RotatableBounds.Count > 1)
            {
                Plot plt = new Plot();

                var hist = ScottPlot.Statistics.Histogram.WithBinSize(1, RotatableBounds);
                var plot = plt.Add.Bars(hist.Bins, hist.Counts.Select(s => (double)s));

                int maxCount = hist.Counts.Max();
                double xMin = hist.Bins[0];
                double xMax = double.NaN;
                for (int i = 0; i < hist.Bins.Length; i++)
                {
                    if (hist.Counts[i] >= maxCount / 20)
                    {
                        xMax = hist.Bins[i];
                    }
                    else if (double.IsNaN(xMax))
                    {
                        xMin = hist.Bins[i];
                    }
                }
                plt.Axes.SetLimitsX(xMin - 0.5, xMax + 0.5);

                plt.XLabel("Rotatable Bound");
                RotatableBound = plt;
            }

            {
                // One slice per distinct target, sized by how often it occurs and sorted smallest
                // first. A label is blanked when its count is below 1% of the molecule count,
                // using integer division. For example, with 1000 molecules a target seen 9 times
                // gets no text. With fewer than 100 molecules the threshold is 0, so every slice
                // is labelled. The pie is rebuilt on every call, even when there are no targets.
                var slices = Targets.GroupBy(s => s).Select(s => new PieSlice
                {
                    Value = s.Count(),
                    Label = s.Count() < Count / 100 ? "" : s.Key,
                }).OrderBy(s => s.Value).ToList();

                Plot plt = new Plot();
                var pie = plt.Add.Pie(slices);
                pie.SliceLabelDistance = 1.2;
                {
                    var sum = pie.Slices.Sum(s => s.Value);
                    double cumulative = 0;

                    // Places each label at its slice's midpoint angle, the running total plus half
                    // the slice, as a fraction of 360. Past 180 degrees the angle gets +90,
                    // otherwise -90. For example, slices of 1 and 3 (sum 4) have midpoints of 45
                    // and 225 degrees, so their rotations are -45 and 315. With no slices, the
                    // loop never runs and the zero sum is never divided by.
                    foreach (var slice in pie.Slices)
                    {
                        cumulative += slice.Value / 2;
                        slice.LabelStyle.Rotation = cumulative / sum * 360 > 180 ? (float)(cumulative / sum * 360) + 90 : (float)(cumulative / sum * 360) - 90;
                        cumulative += slice.Value / 2;
                    }
                }

                // Removes the axis frame and grid so only the pie and its labels are drawn.
                plt.Axes.Frameless();
                plt.HideGrid();
                plt.Title("Drug Targets");

                PieTargets = plt;
            }

            {
                // Same grouping, 1% label rule and ascending order as the target pie, applied to
                // pathway labels.
                var slices = Pathways.GroupBy(s => s).Select(s => new PieSlice
                {
                    Value = s.Count(),
                    Label = s.Count() < Count / 100 ? "" : s.Key,
                }).OrderBy(s => s.Value).ToList();

                Plot plt = new Plot();
                var pie = plt.Add.Pie(slices);
                pie.SliceLabelDistance = 1.2;

                {
                    var sum = pie.Slices.Sum(s => s.Value);
                    double cumulative = 0;

                    // Same midpoint label rotation as the target pie.
                    foreach (var slice in pie.Slices)
                    {
                        cumulative += slice.Value / 2;
                        slice.LabelStyle.Rotation = cumulative / sum * 360 > 180 ? (float)(cumulative / sum * 360) + 90 : (float)(cumulative / sum * 360) - 90;
                        cumulative += slice.Value / 2;
                    }
                }

                plt.Axes.Frameless();
                plt.HideGrid();
                plt.Title("Targeting Pathways");

                PiePathways = plt;
            }

            {
                // Same grouping, label threshold and ordering again, applied to indication labels.
                var slices = Indications.GroupBy(s => s).Select(s => new PieSlice
                {
                    Value = s.Count(),
                    Label = s.Count() < Count / 100 ? "" : s.Key,
                }).OrderBy(s => s.Value).ToList();

                Plot plt = new Plot();
                var pie = plt.Add.Pie(slices);
                pie.SliceLabelDistance = 1.2;


                {
                    var sum = pie.Slices.Sum(s => s.Value);
                    double cumulative = 0;

                    // Same midpoint label rotation as the other two pies.
                    foreach (var slice in pie.Slices)
                    {
                        cumulative += slice.Value / 2;
                        slice.LabelStyle.Rotation = cumulative / sum * 360 > 180 ? (float)(cumulative / sum * 360) + 90 : (float)(cumulative / sum * 360) - 90;
                        cumulative += slice.Value / 2;
                    }
                }

                plt.Axes.Frameless();
                plt.HideGrid();
                plt.Title("Drug Indicatons");

                PieIndications = plt;
            }
        }
    }
}
