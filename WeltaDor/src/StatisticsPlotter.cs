/*
 * Builds ScottPlot summaries across sensor spots and flow phases. Each method draws into the Plot
 * it is given, or a new one, and returns it, so several summaries can share one canvas. Spots are
 * grouped by Name and looked up by their Row and Col in per-phase or per-fit grids, so those
 * indices must lie inside every grid passed in. The methods keep no state between calls.
 */
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.TickGenerators;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;

namespace WeltaDor
{
    public static class StatisticsPlotter
    {
        /// <summary>
        /// Each curve is drawn with a sample period of one over its length. Every Gini curve
        /// therefore spans x from 0 to 1 whatever its point count, and curves of different lengths
        /// overlay directly.
        /// </summary>
        public static Plot DrawGiniIndexes(IEnumerable<SampleFlowPhase> phases ,Plot canvas=null)
        {
            canvas ??= new Plot();
            foreach (var ph in phases)
            {
                if (ph.GiniPlot != null)
                {
                    var sp = canvas.Add.SignalConst(ph.GiniPlot, 1d / ph.GiniPlot.Length); ;
                    sp.LegendText = ph.Legend + "  GiniIndex: " + ph.GiniIndex;
                }
            }
            canvas.Legend.Alignment = ScottPlot.Alignment.UpperLeft;
            return canvas;
        }
        /// <summary>
        /// Draws one scatter per spot-name and fit pair in the pKon/pKoff plane. Pairs whose grid
        /// cells hold no SampleSpotKinetics add nothing. For example, two spot names and three fits
        /// give up to six scatters.
        /// </summary>
        public static Plot DrawKineticsSummary(IEnumerable<SampleSpot> spots, IEnumerable<KeyValuePair<string, SampleSpotKineticsBase[,]>> kinetics, Plot canvas=null)
        {
            canvas ??= new Plot();
            var spotsGroup = spots.GroupBy(s => s.Name);
            var kineticsCounter = kinetics.Count();
            foreach (var group in spotsGroup)
            {
                foreach (var fit in kinetics)
                {
                    List<double> pkOns = new List<double>();
                    List<double> pkOffs = new List<double>();
                    foreach (var spt in group)
                    {
                        if (fit.Value[spt.Row, spt.Col] is SampleSpotKinetics sc)
                        {
                            // Because KOn1 is 10^-PKOn1, -log10 of KOn1 recovers PKOn1 up to float
                            // rounding.
                            pkOns.Add(-Math.Log10(sc.KOn1));
                            pkOffs.Add(-Math.Log10(sc.KOff1));
                        }
;                    }
                    if (pkOns.Count > 0)
                    {
                        var sp=canvas.Add.Scatter(pkOns.ToArray(), pkOffs.ToArray());
                        sp.LineStyle = ScottPlot.LineStyle.None;
                        Text label;
                        // The fit name is added to the label only when more than one fit is
                        // plotted. The label sits at the group's mean point and takes the
                        // scatter's colour.
                        if (kinetics.Count() > 1)
                        {
                            label = canvas.Add.Text($"{group.Key}\n{fit.Key}", pkOns.Average(), pkOffs.Average());
                        }
                        else
                        {
                            label = canvas.Add.Text(group.Key ?? "", pkOns.Average(), pkOffs.Average());
                        }
                        label.Color = sp.Color;
                    }
                }
            }

            canvas.XLabel("pKon");
            canvas.YLabel("pKoff");
            // Autoscaling runs before the dashed lines are added, so the axis limits come from the
            // scatter data alone.
            canvas.Axes.AutoScale();
            // Adds 100 dashed segments. All run from (-3.5, -4.5) to points on x = 1, with y from
            // -10 to 9.8 in steps of 0.2.
            for (int i = -50; i < 50; i++)
            {
                var ln = canvas.Add.Line(1, i / 5f, -3.5, -4.5);
                ln.LinePattern = LinePattern.Dashed;
            }
            return canvas;
        }

        /// <summary>
        /// Lays spots out along x one phase after another. Each phase with filter results takes
        /// nSpots consecutive positions in the same name-grouped spot order, so 3 spots and 2
        /// phases give x 0-2 and then 3-5. Phases are grouped by Name, so same-named phases sit in
        /// adjacent blocks. Phases without results are skipped and use no positions.
        /// </summary>
        public static Plot DrawStatisticSummary(IEnumerable<SampleSpot> spots, IEnumerable<SampleFlowPhase> phases, Plot canvas = null,bool dragBar=true, bool namePassedSpots = false)
        {
            int nSpots = spots.Count();
            int xDes = 0;
            var spotsGroup = spots.GroupBy(spot => spot.Name);
            var fpGroup = phases.GroupBy(ph => ph.Name);
            canvas ??= new Plot();
            canvas.Title("Binding Sinal Summary of All Spots and Phases");
            canvas.XLabel("Analytes / Spots");
            canvas.YLabel("Response Signal");
            List<LegendItem> legends = new List<LegendItem>();
            List<string> categories = new List<string>();
            foreach (var spotGroups in spotsGroup)
            {
                foreach (var spot in spotGroups)
                {
                    categories.Add(spot.Name);
                }
            }
            
            foreach (var phaseGroup in fpGroup)
            {
                foreach (var phase in phaseGroup)
                {
                    if(phase.AssosiatedFilterResults == null)
                        continue;
                    // The arrays are sized by nSpots, which matches the number of spots the nested
                    // group loop visits.
                    double[] Xs = new double[nSpots];
                    double[] Ass= new double[nSpots];
                    double[] Rgs = new double[nSpots];
                    int xStart = xDes;
                    int in_SpotY = 0;

                    foreach (var spotGroups in spotsGroup)
                    {
                        foreach (var spot in spotGroups)
                        {
                            Xs[in_SpotY] = xDes;
                            Ass[in_SpotY] = phase.AssosiatedFilterResults[spot.Row][spot.Col].AssosiationReadOut;
                            Rgs[in_SpotY] = phase.AssosiatedFilterResults[spot.Row][spot.Col].RegenerationReadOut;
                            xDes++;
                            in_SpotY++;
                        }
                    }
                    var xEnd = xDes;
                    for (int i = 0; i < Xs.Length; i++)
                    {
                        if (double.IsNaN(Xs[i]))
                        {
                            Xs[i] = 0;
                        }
                    }
                    for (int i = 0; i < Ass.Length; i++)
                    {
                        if (double.IsNaN(Ass[i]))
                        {
                            Ass[i] = 0;
                        }
                    }
                    for (int i = 0; i < Rgs.Length; i++)
                    {
                        if (double.IsNaN(Rgs[i]))
                        {
                            Rgs[i] = 0;
                        }
                    }
                    var phaseStatistics = canvas.Add.Scatter(Xs, Ass);
                    phaseStatistics.LineStyle = ScottPlot.LineStyle.None;
                    // Regeneration readouts use the same x positions but are drawn as black
                    // diamonds with alpha 50, so they stand apart from the association markers.
                    var rph = canvas.Add.Scatter(Xs, Rgs, ScottPlot.Color.FromColor(System.Drawing.Color.FromArgb(50, 0, 0, 0)));
                    rph.LineStyle = ScottPlot.LineStyle.None;
                    rph.MarkerShape = ScottPlot.MarkerShape.FilledDiamond;
                    // The low-cut line spans only this phase's block. It is skipped when LowCut is
                    // NaN or at least 1e9.
                    if (float.IsNaN(phase.LowCut) == false && phase.LowCut < 1e9)
                    {
                        var ln = canvas.Add.Line(xStart, phase.LowCut, xEnd, phase.LowCut);
                        ln.Color = phaseStatistics.Color;
                        ln.LineWidth = 2;
                    }
                    // Builds one legend entry per drawn phase, in its association marker colour.
                    // This list is what ShowLegend displays below.
                    legends.Add(new()
                    {
                        LabelText = phase.Legend,
                        LineColor = phaseStatistics.MarkerColor,
                        MarkerFillColor = phaseStatistics.MarkerColor,
                        MarkerLineColor = phaseStatistics.MarkerColor,
                        LineWidth = 4
                    });
                }
            }

            canvas.ShowLegend(legends);
            canvas.Legend.Alignment = Alignment.UpperLeft;

            return canvas;
        }


    }

}
