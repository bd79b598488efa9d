/*
 * Builds binding-curve charts for groups of spots, places each one as a bookmarked image in a Word
 * report, and summarises read-outs and fitted kinetics for each group. A ReportPlotContext holds
 * the owning model, the frame rate, the report and cached delegates. PlotSectionContext adds the
 * bookmark end that every image is inserted before. AnalyteSpotPlotter plots one analyte's phases
 * through an AnalytePhasesContext, while SpotCurvePlotter plots a plain phase list. Both subtract
 * a per-phase baseline from each spot's refined signal, draw one line per phase, bookmark the
 * image and return a statistics tuple. The other small classes each capture one value so that a
 * method can be handed to LINQ as a delegate, and their delegate fields are filled on first use
 * and reused after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DocumentFormat.OpenXml.Wordprocessing;
using WeltaDor;
using WeltaDor.ReportGeneration;
using ScottPlot;

namespace WelreDor
{
    public partial class SPRiExperimentDataModel : ObservableObject
    {
        private sealed class CurveBaseline
        {
            public double[] curve;

            /// <summary>
            /// Averages TStart samples starting at frame T0, so T0=100 and TStart=30 averages
            /// curve[100..129]. Average throws on an empty sequence, which happens when TStart is 0
            /// or the curve ends before T0.
            /// </summary>
            internal double AverageBaseline(SampleFlowPhase s)
            {
                return curve.Skip(s.T0).Take(s.TStart).Average();
            }
        }

        private sealed class ReportPlotContext
        {
            public SPRiExperimentDataModel owner;
            /// <summary>
            /// Every formatter below divides frame positions by this value to turn them into
            /// seconds.
            /// </summary>
            public int fps;
            public ExperimentReport report;
            /// <summary>
            /// Left null until AverageRegenerationRatio first runs, then set to
            /// GetRegenerationRatio and reused.
            /// </summary>
            public Func<SampleSpotDisplayModel, double?> ratioSelector;
            public Func<double, string> analyteTickFormatter;
            public Func<double, string> spotTickFormatter;

            /// <summary>
            /// Average over nullable doubles skips nulls, so this returns null when every spot
            /// lacks a ratio.
            /// </summary>
            internal double? AverageRegenerationRatio(IGrouping<string, SampleSpotDisplayModel> it)
            {
                return it.Select(ratioSelector ?? (ratioSelector = GetRegenerationRatio)).Average();
            }

            internal double? GetRegenerationRatio(SampleSpotDisplayModel s)
            {
                // Only a null result array short-circuits to null, and owner.selectedPhase must
                // already be set.
                return owner.selectedPhase.AssosiatedFilterResults?[s.Row][s.Col].RegenerationOriginalRatio;
            }

            internal bool IsListedSpotGroup(IGrouping<string, SampleSpotDisplayModel> it)
            {
                return owner.spotsNames.Contains(it.Key);
            }

            /// <summary>
            /// f=75 with fps=25 gives "3.0sec"; F1 keeps one decimal and uses the current culture's
            /// separator.
            /// </summary>
            internal string FormatFrameAsSeconds(long f)
            {
                return (f / (double)fps).ToString("F1") + "sec";
            }

            /// <summary>
            /// t=50 with fps=25 gives "2.0", an axis label without a unit.
            /// </summary>
            internal string FormatAnalyteTick(double t)
            {
                return (t / fps).ToString("F1");
            }

            internal string FormatSpotTick(double t)
            {
                return (t / fps).ToString("F1");
            }
        }

        private sealed class PlotSectionContext
        {
            /// <summary>
            /// Every InsertBeforeSelf call puts its image directly before this marker, so images
            /// appear in the order they were plotted.
            /// </summary>
            public BookmarkEnd curvePlotsSectionEnding;
            public ReportPlotContext reportContext;
        }

        private sealed class AnalytePhasesContext
        {
            public IGrouping<string, SampleFlowPhase> phases;
            public PlotSectionContext section;
            /// <summary>
            /// Cached predicates, filled on first use in PlotSpotGroup.
            /// </summary>
            public Func<FittingResultGroup, bool> analyteMatch;
            public Func<FittingResultGroup, bool> kineticsMatch;

            /// <summary>
            /// String == compares by value, so keys match only when they are equal character for
            /// character.
            /// </summary>
            internal bool IsSameAnalyte(FittingResultGroup it)
            {
                return it.Key == this.phases.Key;
            }

            internal bool IsSameAnalyteKinetics(FittingResultGroup it)
            {
                return it.Key == this.phases.Key;
            }
        }

        private sealed class AnalyteSpotPlotter
        {
            public List<SampleFlowPhase> phasesList;
            public AnalytePhasesContext analyte;

            /// <summary>
            /// Returns the spot key, the bookmark name, the phase count, the fitted-spot count (or
            /// -1), the mean and std of pKD, the read-out mean and std per phase, and the largest
            /// per-phase mean.
            /// </summary>
            internal (string, string, int, int, (double, double), (double, double)[], double) PlotSpotGroup(IGrouping<string, SampleSpotDisplayModel> spGp)
            {
                var reportContext = analyte.section.reportContext;
                int bookmarkID = reportContext.report.NewBookmarkID();
                string bookmarkName = "CurvePlot~" + analyte.phases.Key + "~" + spGp.Key;
                // Spaces are replaced after joining, so analyte "IgG 1" with spot "A 2" gives
                // "CurvePlot~IgG_1~A_2".
                bookmarkName = bookmarkName.Replace(' ', '_');

                var plt = new ScottPlot.Plot();
                plt.Title("Subtracted Signal" + "\n" + "Analyte: " + analyte.phases.Key + "  Spot: " + spGp.Key);
                plt.RenderInMemory(400, 300);
                // The signals use a period of 1, so X positions are frame numbers, and these
                // labels divide them by fps to show seconds.
                plt.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic() { LabelFormatter = reportContext.analyteTickFormatter ?? (reportContext.analyteTickFormatter = reportContext.FormatAnalyteTick) };

                // The object is built only for its effect on plt and uses the first phase, so
                // phasesList must not be empty.
                new SampleFlowPhasePlotControl(plt, phasesList[0], true, true, null, false);

                // Starting Y limits, widened below by each phase's peak.
                double lowestBound = -0.2;

                double uppestBound = 0.5;

                IPalette palette;
                // Colours are picked by phase index ip, so a given phase keeps the same colour for
                // every spot.
                if (phasesList.Count <= 10)
                {
                    palette = new ScottPlot.Palettes.Category10();
                }
                else
                {
                    palette = new ScottPlot.Palettes.Category20();
                }
                // All spots share the same phases, so legend entries come from the first spot
                // only.
                bool legendFilled = false;
                List<LegendItem> legendItems = new List<LegendItem>();
                int spotIndex = 0;
                foreach (var spot in spGp)
                {
                    // The post-increment draws spots 0 to 32 and stops at the 34th, then rewrites
                    // the title with the group's total count.
                    if (spotIndex++ > 32)
                    {
                        plt.Title("Subtracted Signal" + "\n" +
                                  "Analyte: " + analyte.phases.Key + "  Spot: " + spGp.Key + "\n"
                                  + $"totally {spGp.Count()} spots, {spGp.Count() - (spotIndex - 1)} skipped");
                        break;
                    }
                    // Item2 of the accessor's tuple is the spot's sample array, which must cover
                    // T0+TFin for every phase.
                    var curve = reportContext.owner.experimentData.DataAccessor[spot, true, true, UnitMode.RefinedSignal].Item2;
                    for (int ip = 0; ip < phasesList.Count; ip++)
                    {
                        var phase = phasesList[ip];
                        var subtractedSPR = new double[phase.TFin];
                        var bl = 0.0;
                        // The baseline is the mean of the first third of TStart frames from T0:
                        // T0=100 and TStart=30 average curve[100..109].
                        double t1to1 = (double)phase.TStart / 3;
                        var phaseBeginningIndex = (int)t1to1;
                        var loopindex = phase.T0 + phaseBeginningIndex;
                        for (int i = 0; i < phaseBeginningIndex; i++)
                        {
                            bl = bl + curve[loopindex++];
                        }
                        bl = bl / phaseBeginningIndex;
                        // Copies TFin frames starting at T0, so every phase is drawn from x=0 and
                        // the curves overlay each other.
                        for (int it = 0; it < phase.TFin; it++)
                        {
                            subtractedSPR[it] = curve[phase.T0 + it] - bl;
                        }
                        // Limits grow from the value at TPeak: a peak of 2.0 raises the top to
                        // 3.1, and a peak of -1.0 lowers the bottom to -1.6.
                        uppestBound = Math.Max(uppestBound, subtractedSPR[phase.TPeak] * 1.5 + 0.1);
                        lowestBound = Math.Min(lowestBound, subtractedSPR[phase.TPeak] * 1.5 - 0.1);

                        var color = palette.GetColor(ip);
                        var signal = plt.Add.SignalConst(subtractedSPR, 1, color: color);
                        signal.LineWidth = 1;

                        if (legendFilled == false)
                        {
                            legendItems.Add(new LegendItem { LineColor = color, LabelText = phase.ConcentrationWithUnit, MarkerFillColor = color, MarkerLineColor = color, LineWidth = 2 });
                        }
                    }

                    legendFilled = true;
                }

                plt.Legend.Alignment = ScottPlot.Alignment.LowerRight;
                plt.ShowLegend(legendItems, ScottPlot.Alignment.LowerRight);

                // Y is fixed to the accumulated bounds and X fits the data.
                plt.Axes.SetLimitsY(lowestBound, uppestBound);
                plt.Axes.AutoScaleX();
                // The chart is added to the report's main part and its paragraph goes just before
                // the section-ending bookmark.
                Paragraph imgPara = analyte.section.curvePlotsSectionEnding.InsertBeforeSelf(DocumentTools.ToParagraph(DocumentTools.AddImagePart(reportContext.report.MDP, plt, 800, 800), 4000000, 4000000));

                // BookmarkStart and BookmarkEnd share the ID from NewBookmarkID, which makes the
                // paragraph a named bookmark other report text can refer to.
                BookmarkStart bookmarkStart = imgPara.PrependChild(new BookmarkStart());
                bookmarkStart.Name = bookmarkName;
                bookmarkStart.Id = bookmarkID.ToString();
                imgPara.AppendChild(new BookmarkEnd()).Id = bookmarkID.ToString();

                double maxCurveDev = double.MinValue;
                (double, double)[] meanDevAt = analyte.phases.Select(phase => MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(spGp.Select(sp => phase.AssosiatedFilterResults[sp.Row][sp.Col].AssosiationReadOut))).ToArray();

                // A GroupBy grouping is never empty, so Max has at least one value.
                maxCurveDev = meanDevAt.Select(s => s.Item1).Max();

                // Holds the number of phases, which is the length of meanDevAt.
                int singleSpotMaxFrameLength = meanDevAt.Count();
                // -1 and NaN are returned when no fitting group matches this analyte.
                int fittedCount = -1;
                (double phi, double std) = (double.NaN, double.NaN);

                var fittedKinetics = reportContext.owner.FittedKinetics;
                if (fittedKinetics.Where(analyte.analyteMatch ?? (analyte.analyteMatch = analyte.IsSameAnalyte)).Count() > 0)
                {
                    var kinetics = reportContext.owner.FittedKinetics.Where(analyte.kineticsMatch ?? (analyte.kineticsMatch = analyte.IsSameAnalyteKinetics)).First().FittingResults;

                    // Spots with no fit become NaN and are filtered out, so 5 spots with 2
                    // unfitted give fittedCount 3. The query is lazy and runs again for the
                    // statistics.
                    var pkds = spGp.Select(sp => kinetics[sp.Row][sp.Col] == null ? float.NaN : kinetics[sp.Row][sp.Col].PKD).Where(s => !float.IsNaN(s));

                    fittedCount = pkds.Count();

                    (phi, std) = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(pkds);
                }

                return (spGp.Key, bookmarkName, singleSpotMaxFrameLength, fittedCount, (phi, std), meanDevAt, maxCurveDev);
            }
        }

        /// <summary>
        /// Read-out mean and std for one phase across the spots of the captured group.
        /// </summary>
        private sealed class SpotGroupReadOut
        {
            public IGrouping<string, SampleSpotDisplayModel> spGp;

            internal (double mean, double std) ReadOutStatistics(SampleFlowPhase phase)
            {
                return
                MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(spGp.Select(sp => phase.AssosiatedFilterResults[sp.Row][sp.Col].AssosiationReadOut))
            ;
            }
        }

        private sealed class SpotKineticsLookup
        {
            public SampleSpotKineticsBase[][] kinetics;

            /// <summary>
            /// Returns NaN for an unfitted spot so callers can filter it out.
            /// </summary>
            internal float GetPKD(SampleSpotDisplayModel sp)
            {
                return kinetics[sp.Row][sp.Col] == null ? float.NaN : kinetics[sp.Row][sp.Col].PKD;
            }
        }

        /// <summary>
        /// Plots a spot group with no analyte key: there is no spot cap, labels go on the signals
        /// themselves, X is not autoscaled and the fitted count is always -1.
        /// </summary>
        private sealed class SpotCurvePlotter
        {
            public List<SampleFlowPhase> phases;
            public PlotSectionContext section;

            internal (string spotName, string bookmarkName, int phasesCount, int fittedCount, (double meanHeight, double stdHeight)[] meanDevAt, double maxVolumeDev) PlotSpotGroup(IGrouping<string, SampleSpotDisplayModel> spGp)
            {
                var reportContext = section.reportContext;
                int bookmarkID = reportContext.report.NewBookmarkID();
                // Spot "A 2" gives "CurvePlot~A_2".
                string bookmarkName = ("CurvePlot~"  + spGp.Key.Replace(' ', '_'));

                var plt = new ScottPlot.Plot();
                plt.Title("Subtracted Signal" + "\n" + "  Spot: " + spGp.Key);
                plt.RenderInMemory(400, 300);
                plt.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic() { LabelFormatter = reportContext.spotTickFormatter ?? (reportContext.spotTickFormatter = reportContext.FormatSpotTick) };

                new SampleFlowPhasePlotControl(plt, phases[0], true, true, null, false);

                double lowestBound = -0.2;

                double uppestBound = 0.5;

                IPalette palette;
                if (phases.Count <= 10)
                {
                    palette = new ScottPlot.Palettes.Category10();
                }
                else
                {
                    palette = new ScottPlot.Palettes.Category20();
                }
                bool labelsSet = false;
                foreach (var spot in spGp)
                {
                    var curve = reportContext.owner.experimentData.DataAccessor[spot, true, true, UnitMode.RefinedSignal].Item2;
                    for (int ip = 0; ip < phases.Count; ip++)
                    {
                        var phase = phases[ip];
                        var subtractedSPR = new double[phase.TFin];
                        var bl = 0.0;
                        // Integer division, so TStart=31 gives 10 baseline frames.
                        var phaseBeginningIndex = phase.TStart / 3;
                        var loopindex = phase.T0 + phaseBeginningIndex;
                        for (int i = 0; i < phaseBeginningIndex; i++)
                        {
                            bl = bl + curve[loopindex++];
                        }
                        bl = bl / phaseBeginningIndex;
                        for (int it = 0; it < phase.TFin; it++)
                        {
                            subtractedSPR[it] = curve[phase.T0 + it] - bl;
                        }
                        uppestBound = Math.Max(uppestBound, subtractedSPR[phase.TPeak] * 1.5 + 0.1);
                        lowestBound = Math.Min(lowestBound, subtractedSPR[phase.TPeak] * 1.5 - 0.1);

                        var color = palette.GetColor(ip);
                        var signal = plt.Add.SignalConst(subtractedSPR, 1, color: color);

                        if (labelsSet == false)
                        {
                            // Only the first spot's signals get a label, so each phase is named
                            // once.
                            signal.Label = phase.Name + " " + phase.ConcentrationWithUnit;
                        }
                    }

                    labelsSet = true;
                }

                plt.Axes.SetLimitsY(lowestBound, uppestBound);
                Paragraph imgPara = section.curvePlotsSectionEnding.InsertBeforeSelf(DocumentTools.ToParagraph(DocumentTools.AddImagePart(reportContext.report.MDP, plt, 800, 800), 4000000, 4000000));

                BookmarkStart bookmarkStart = imgPara.PrependChild(new BookmarkStart());
                bookmarkStart.Name = bookmarkName;
                bookmarkStart.Id = bookmarkID.ToString();
                imgPara.AppendChild(new BookmarkEnd()).Id = bookmarkID.ToString();

                double maxVolumeDev = double.MinValue;
                (double, double)[] meanDevAt = phases.Select(phase => MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(spGp.Select(sp => phase.AssosiatedFilterResults[sp.Row][sp.Col].AssosiationReadOut))).ToArray();

                maxVolumeDev = meanDevAt.Select(s => s.Item1).Max();

                int singleSpotMaxFrameLength = meanDevAt.Count();
                // Stays -1 and is returned in the fittedCount position.
                int iii = -1;

                return (spGp.Key, bookmarkName, singleSpotMaxFrameLength, iii,  meanDevAt, maxVolumeDev);
            }
        }

        /// <summary>
        /// Same calculation as SpotGroupReadOut.
        /// </summary>
        private sealed class SpotGroupReadOutStatistics
        {
            public IGrouping<string, SampleSpotDisplayModel> spGp;

            internal (double mean, double std) ReadOutStatistics(SampleFlowPhase phase)
            {
                return MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(spGp.Select(sp => phase.AssosiatedFilterResults[sp.Row][sp.Col].AssosiationReadOut));
            }
        }

        private sealed class AnalyteKeyFilter
        {
            public IGrouping<string, SampleFlowPhase> phase;

            internal bool IsSameAnalyte(FittingResultGroup it)
            {
                return it.Key == this.phase.Key;
            }
        }

        private sealed class FittingGroupAverage
        {
            public FittingResultGroup group;
            public Func<SampleSpotDisplayModel, float?> kdSelector;
            public Func<IGrouping<string, SampleSpotDisplayModel>, float?> groupAverageSelector;

            internal float? AverageKD(IGrouping<string, SampleSpotDisplayModel> it)
            {
                // The nullable average skips nulls, and GetKD returns null for unfitted spots, so a
                // KD of 2 and one unfitted spot average to 2.
                return it.Select(kdSelector ?? (kdSelector = GetKD)).Average();
            }

            internal float? GetKD(SampleSpotDisplayModel s)
            {
                // The null branch covers both a null results array and a null entry, because ?.
                // turns a missing array into null.
                return this.group.FittingResults?[s.Row][s.Col] == null ? null : this.group.FittingResults?[s.Row][s.Col].KD;
            }
        }

        private sealed class PhaseFilterCheck
        {
            public SampleFlowPhase phase;

            internal bool IsFilterPassed(SampleSpotDisplayModel sp)
            {
                // "== true" turns a null at any level into false, so a spot passes only when its
                // flag is explicitly true.
                return phase.AssosiatedFilterResults?[sp.Row]?[sp.Col]?.IsFilterPassed == true;
            }
        }
    }
}
