/*
 * Turns per-spot response curves into ScottPlot charts. Spots are grouped by name, with one inner
 * group per plate position, and every spot's curves are shifted to a reference level before being
 * summed. Each group is then drawn as a mean line with a band of plus or minus one standard
 * deviation. NRefreshPlot and NRefreshOriginalPlot either overlay all flow phases on one axis
 * starting at each phase's T0, which happens only for a single name group, or draw traces per
 * group. PowerPointExport builds similar plots with fixed denoise, baseline and unit settings. All
 * entry points get the tear position from FindTearPhase and share the static palette and tick
 * generator, and the editable markers write dragged times back into the SampleFlowPhase objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot.Plottables.Interactive;
using ScottPlot.Plottables;
using ScottPlot;
using MathNet.Numerics.Statistics;
using ScottPlot.Palettes;

namespace WeltaDor.Plotter
{
    public static class PlotTools
    {
        /// <summary>
        /// Cleared together with PlotDataExport at the start of each NRefreshPlot that gets past
        /// its early returns, so it does not carry curves over from an earlier refresh.
        /// </summary>
        public static List<double[]> PlottedFullLengthCurves { get; set; } = new List<double[]>();
        public static List<double[]> PlottedFullLengthCurvesOri { get; set; } = new List<double[]>();
        /// <summary>
        /// Holds one entry per name group from the latest NRefreshPlot as (name, satellite mean,
        /// raw mean, filtered mean, fitted values). Each mean is taken after every spot's own
        /// baseline is subtracted. It is rebuilt before the overlay branch is chosen, so it is
        /// filled whichever layout is drawn.
        /// </summary>
        public static List<(string, double[], double[], double[], double[])> PlotDataExport { get; set; } = new List<(string, double[], double[], double[], double[])>();
        /// <summary>
        /// NRefreshPlot indexes this palette starting at options.ColorInitID, and the full-length
        /// path of NRefreshOriginalPlot starts at 0. With the same start index, groups keep the
        /// same colors across refreshes.
        /// </summary>
        public static IPalette ColorScheme = new Category20();
        static int colorIndex = 0;
        /// <summary>
        /// Both refresh methods install this tick generator on the bottom axis. Because it is
        /// static, every plot shares one instance.
        /// </summary>
        public static ITickGenerator Generator = new SPRiTickGenerator();
        /// <summary>
        /// Returns without drawing when dataAccessor is null or no spots are given. With more spots
        /// than NumberOfCurveLimit it only adds a warning annotation. If OverlayPhases is set and
        /// there is exactly one name group, it draws one mean curve per phase, aligned at the
        /// phase's T0, and returns. Otherwise it draws one mean per group with spread bands and
        /// injection arrows. That curve covers all frames, or only the phase window when
        /// OverlayPhases is set with several groups.
        /// </summary>
        public static void NRefreshPlot(this Plot canvas, CPUBasedProcessor dataAccessor, IReadOnlyList<SampleSpotDisplayModel> spotsToPlot, IReadOnlyList<SampleFlowPhase> phasesToPlot,
            FittingResultGroup kinetics = null, PlottingOptions? nullableOptions = null, string legendTextExtra = "")
        {
            if (dataAccessor == null) return;
            var options = nullableOptions ?? new PlottingOptions();

            if (spotsToPlot.Count == 0) return;
            bool overlapPhase = options.OverlayPhases;

            // The limit counts individual spots, not groups. The warning replaces the plot
            // entirely, so nothing else is drawn on this call.
            if (spotsToPlot.Count > options.NumberOfCurveLimit)
            {
                var an = canvas.Add.Annotation("Number of Spots Reached Limit\nRefresh Manually to View Plot (Slow)", Alignment.MiddleCenter);
                an.LabelBackgroundColor = ScottPlot.Colors.Yellow;
                an.LabelFontSize = 32;
                return;
            }

            // The outer key is the spot name, and each outer group holds one inner group per
            // (Name, PlatePosition) pair. All spots sharing a name are averaged together whatever
            // their position. The query is deferred, so each foreach or Count() over it groups
            // spotsToPlot again.
            var speligroups = spotsToPlot.GroupBy(s => (s.Name, s.PlatePosition)).GroupBy(s => s.Key.Name);
            _ = canvas.Axes.GetLimits();


            /* Get the finest i-point for tear operation*/
            var tearPhase = FindTearPhase(phasesToPlot);
            // This pair is passed unchanged to every Tear call on the full-length curves. With no
            // valid phase it is (FPS * 2, FPS * 4). Otherwise it is (T0, 1 + TStart / 2) using
            // integer division, so T0 = 300 and TStart = 100 give (300, 51).
            var tearLoc = tearPhase == null
                ? (dataAccessor.FPS * 2, dataAccessor.FPS * 4)
                : (tearPhase.T0, 1 + tearPhase.TStart / 2);

            // These lists are cleared only once drawing proceeds. The early returns above leave
            // the previous refresh's contents in place.
            PlotDataExport.Clear();
            PlottedFullLengthCurves.Clear();
            PlottedFullLengthCurvesOri.Clear();
            // Every curve from dataAccessor is indexed from 0 to CURVE_LEN - 1 below, so each must
            // be at least FrameCount long.
            var CURVE_LEN = (int)dataAccessor.FrameCount;

            foreach (var group in speligroups)
            {
                // Per-group accumulators for the satellite, raw and filtered curves. They hold
                // sums of baseline-shifted values and become means after the spot loop.
                var avgCurve = new double[CURVE_LEN];
                var avgCurveSat = new double[CURVE_LEN];
                var avgCurveFiltered = new double[CURVE_LEN];
                int totalCount = 0;
                var avgFittedCurveY = new double[CURVE_LEN];
                foreach (var pg in group)
                {
                    foreach (var _spot in pg)
                    {
                        // The indexer returns three arrays per spot for the current denoise,
                        // baseline and unit options, unpacked here in the order _curve, _curvesat,
                        // filtered.
                        var (_curve, _curvesat, filtered) = dataAccessor[_spot, options.DenoiseCurves, options.CorrectBaseline, options.PlottingUnit];
                        // All three arrays receive identical Tear arguments, so they are handled
                        // alike before summing.
                        if (options.TearCurves)
                        {
                            _curve.Tear(tearLoc.Item1, tearLoc.Item2);
                            _curvesat.Tear(tearLoc.Item1, tearLoc.Item2);
                            filtered.Tear(tearLoc.Item1, tearLoc.Item2);
                        }

                        // The baseline is the mean of 24 satellite samples starting at the
                        // earliest phase T0. It is subtracted from all three curves of this spot.
                        // phasesToPlot must be non-empty, because Min throws on an empty sequence.
                        // Average also throws if that T0 lies past the end of the curve, since
                        // Take then yields nothing.
                        var bl = _curvesat.Skip(phasesToPlot.Min(s => s.T0)).Take(24).Average();

                        // Fit results are looked up by the spot's Row and Col, and results that
                        // are not SampleSpotKinetics are skipped here. Each PlottingData entry is
                        // unpacked as (start frame, _, _, y values).
                        var sc = kinetics?.FittingResults[_spot.Row][_spot.Col] as SampleSpotKinetics;
                        if (sc != null)
                        {
                            foreach (var (st, _, _, ydats) in sc.PlottingData)
                            {
                                for (int i = 0; i < ydats.Length; i++)
                                {
                                    // Fitted y values are summed at absolute frame st + i, like
                                    // the curves, and become the group mean below.
                                    avgFittedCurveY[st + i] += ydats[i];
                                }
                            }
                        }

                        // Accumulates each spot's baseline-shifted values index by index across
                        // the full recording length.
                        for (int curidx = 0; curidx < CURVE_LEN; curidx++)
                        {
                            avgCurveSat[curidx] += _curvesat[curidx] - bl;
                            avgCurve[curidx] += _curve[curidx] - bl;
                            avgCurveFiltered[curidx] += filtered[curidx] - bl;
                        }
                        totalCount++;
                    }
                }

                // Turns the sums into means. totalCount is at least 1 here because GroupBy never
                // yields an empty group.
                for (int i = 0; i < CURVE_LEN; i++)
                {
                    avgCurveSat[i] /= totalCount;
                    avgCurveFiltered[i] /= totalCount;
                    avgCurve[i] /= totalCount;
                    if (i < avgFittedCurveY.Length) avgFittedCurveY[i] /= totalCount;
                }

                /* export to raw grouped datasets */
                PlotDataExport.Add((group.Key, avgCurveSat, avgCurve, avgCurveFiltered, avgFittedCurveY));
            }

            /* Custom ticker */
            canvas.Axes.Bottom.TickGenerator = Generator;
            /* show overlapped phase data */
            if (options.OverlayPhases && speligroups.Count() == 1)
            {
                // For each phase, xValues collects every spot's satellite slice and yValues
                // collects fitted segments. A spot without a usable fit adds no y entry, so the
                // two lists are not paired spot by spot.
                var fittedpt = new Dictionary<SampleFlowPhase, (List<double[]> xValues, List<float[]> yValues)>();
                // The y range of the mean curves, taken only up to each phase's TEnd. It is used
                // only when ScaleToTEnd is set.
                var yMin = double.PositiveInfinity;
                var yMax = double.NegativeInfinity;
                foreach (var sg in speligroups)
                {
                    // This loop runs once, since this branch requires exactly one group. Every
                    // phase gets an entry before any spot is read.
                    fittedpt.Clear();
                    foreach (var _phase in phasesToPlot)
                    {
                        fittedpt.Add(_phase, (new List<double[]>(), new List<float[]>()));
                    }
                    foreach (SampleSpotDisplayModel spot in sg.SelectMany(it => it))
                    {

                        var (_, _curvesat, _) = dataAccessor[spot, options.DenoiseCurves, options.CorrectBaseline, options.PlottingUnit];

                        foreach (var _phase in phasesToPlot)
                        {
                            // Takes TReBase samples starting at the phase's T0, so index 0 of the
                            // slice is the phase start. Take stops early if the curve is shorter.
                            var curSpan = (_curvesat).Skip(_phase.T0).Take(_phase.TReBase).ToArray();
                            if (options.TearCurves)
                            {
                                // Tear positions here are relative to the slice. For example,
                                // TStart = 200 gives (180, 20) with integer division.
                                curSpan.Tear(_phase.TStart * 9 / 10, _phase.TStart / 10);
                            }
                            fittedpt[_phase].xValues.Add(curSpan);
                        }

                        if (kinetics != null)
                        {
                            try
                            {
                                if (kinetics.FittingResults[spot.Row][spot.Col] is SampleSpotKinetics spotKinetics)
                                {
                                    foreach (var ph in phasesToPlot)
                                    {
                                        // Picks the first fitted segment that starts at or after
                                        // this phase's T0. It is cut to TEnd points when longer,
                                        // so TEnd = 600 with a 900-point segment keeps 600 points.
                                        var fitSegment = spotKinetics.PlottingData.FirstOrDefault(s => s.Item1 >= ph.T0);
                                        var fitSpan = ph.TEnd < fitSegment.Item4.Length
                                            ? fitSegment.Item4.Take(ph.TEnd).ToArray()
                                            : fitSegment.Item4.ToArray();
                                        if (options.TearCurves)
                                        {
                                            // The tear position is the injection frame measured
                                            // from the segment's own start, that is T0 + TStart
                                            // minus the segment start frame.
                                            fitSpan.Tear(ph.T0 + ph.TStart - fitSegment.Item1, 1);
                                        }
                                        fittedpt[ph].yValues.Add(fitSpan ?? new float[0]);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // Colors start at ColorInitID and advance once per phase. The mean line, band and
                // fit of a phase therefore share one color.
                var ri = options.ColorInitID;
                foreach (var kvp in fittedpt)
                {
                    // Every slice of a phase is read up to the first slice's length. The mean is
                    // taken per index across spots.
                    var xLen = kvp.Value.xValues.First().Length;
                    var clr = ColorScheme.GetColor(ri++);
                    var xDataMean = Enumerable.Range(0, xLen).Select(s => kvp.Value.xValues.Select(s1 => s1[s]).Mean()).ToArray();
                    // Only the first TEnd points feed the y range, so the later part of a phase
                    // does not widen the ScaleToTEnd view.
                    yMax = Math.Max(xDataMean.Take(kvp.Key.TEnd).Max(), yMax);
                    yMin = Math.Min(xDataMean.Take(kvp.Key.TEnd).Min(), yMin);

                    // Curves that are not denoised are drawn at half opacity.
                    var sig = canvas.Add.Signal(xDataMean, color: options.DenoiseCurves ? clr : clr.WithAlpha(0.5));
                    sig.LineWidth = 2;

                    sig.LegendText = kvp.Key.Name + " " + kvp.Key.ConcentrationAnyType;
                    // A spread band is drawn only when at least two spots contribute to this
                    // phase.
                    if (kvp.Value.xValues.Count > 1)
                    {
                        // The band uses every 10th sample and has xLen / 10 - 1 points. For
                        // example, xLen = 305 gives 29 points at x = 0, 10, …, 280, each spanning
                        // mean minus to mean plus the standard deviation across spots.
                        var fillData = Enumerable.Range(0, xLen / 10 - 1).Select(s =>
                        {
                            var (m, std) = kvp.Value.xValues.Select(s1 => s1[s * 10]).MeanStandardDeviation();
                            return ((double)s * 10, m + std, m - std);
                        }).ToList();
                        var fillus = canvas.Add.FillY(fillData);
                        fillus.FillColor = clr.WithAlpha(.2);
                        fillus.LineStyle = LineStyle.None;
                    }

                    // Empty fit segments are dropped and the rest are cut to the shortest length.
                    // They are combined by per-index median, which is multiplied by 100 when the
                    // unit is RU, and drawn as a dotted line.
                    var kDats = kvp.Value.yValues.Where(s => s.Length != 0);
                    if (kDats.Count() >= 1)
                    {
                        var kLen = kDats.Min(s => s.Length);
                        var kDataMedian = Enumerable.Range(0, kLen).Select(s => options.PlottingUnit != UnitMode.RU
                            ? kDats.Select(s1 => s1[s]).Median()
                            : kDats.Select(s1 => s1[s]).Median() * 100f);
                        var fitSig = canvas.Add.Signal(kDataMedian.ToArray());
                        fitSig.Color = clr;
                        fitSig.LineWidth = 2;
                        fitSig.LinePattern = LinePattern.Dotted;
                    }
                }

                canvas.HideGrid();

                /* zero line */
                canvas.Add.HorizontalLine(0, 1, Color.FromColor(System.Drawing.Color.Black));

                /* overlapped phase phase information */
                if (options.EnableTimelineEditing)
                {
                    // The editable markers write dragged positions back into every phase. Both
                    // marker variants take their positions from the last phase only.
                    PlotMarkersPhaseOverlappedEnableEditing(canvas, options.TimePointMarkerLevel, phasesToPlot);
                }
                else
                {
                    PlotMarkersPhaseOverlapped(canvas, options.TimePointMarkerLevel, phasesToPlot.Last());
                }
                if (options.LegendPosition != null)
                {
                    canvas.ShowLegend(options.LegendPosition.Value);
                }

                if (options.ScaleToTEnd)
                {
                    // X runs from 0 to the smallest TFin among the phases. Y gets 10% of the data
                    // range below and 25% above, so yMin = -2 and yMax = 18 give -4 to 23.
                    canvas.Axes.SetLimitsX(0, phasesToPlot.Select(s => s.TFin).Min());
                    var delta = yMax - yMin;
                    canvas.Axes.SetLimitsY(yMin - (delta * .1), yMax + (delta * .25));
                }
                else
                {
                    canvas.Axes.AutoScale();
                }

                // An annotation needs a position, a fit result group and exactly one selected
                // spot. SampleSpotKinetics gets the full kinetic text, with Signal multiplied by
                // 100 in RU. Any other result type shows only signal, regeneration residual, SNR
                // and comment.
                if (options.AdditionalData != null && kinetics != null && spotsToPlot.Count == 1)
                {
                    var kins = kinetics.FittingResults[spotsToPlot[0].Row][spotsToPlot[0].Col] as SampleSpotKinetics;
                    if (kins != null)
                    {
                        var sg = $"Signal={(kins.Signal * (options.PlottingUnit == UnitMode.RU ? 100 : 1)).ToString("F2")}\r\nRegen/Dissc. resi. ={kins.Regeneration.ToString("F2")}\r\nSNR={kins.SNR}\r\n" +
                                               $"KD={kins.KD.ToString("E2")}\r\nKon={kins.KOn1.ToString("E2")}\r\nKoff={kins.KOff1.ToString("E2")}\r\nR^2={kins.QualityRSq.ToString("F2")}\r\nChi={kins.QualityChi.ToString("F2")}";
                        // The comment is appended on its own line only when it is not empty.
                        if (kins.Comment != String.Empty)
                        {
                            sg += "\n";
                            sg += kins.Comment;
                        }
                        canvas.Add.Annotation(sg, options.AdditionalData.Value);
                    }
                    else
                    {
                        var dkins = kinetics.FittingResults[spotsToPlot[0].Row][spotsToPlot[0].Col];
                        if (dkins != null)
                        {
                            var sg = $"Signal={dkins.Signal.ToString("F2")}\r\nRegen residual={dkins.Regeneration.ToString("F2")}\r\nSNR={dkins.SNR}\r\n" + dkins.Comment;
                            canvas.Add.Annotation(sg, options.AdditionalData.Value);
                        }
                    }
                }

                // The single-group overlay ends here. Everything below handles the full-length
                // view and the multi-group window view.
                return;
            }



            // Per group, this holds the mean and standard deviation of the satellite curve plus
            // the fitted values, all indexed from plotBaseID.
            var processedData = new Dictionary<string, (double[] YsMean, double[] YsStdev, double[] YsFitted)>();
            var plotBaseID = 0;
            var plotEnd = 0;
            var baseline = 0d;
            /* compute xjusted data base */
            if (overlapPhase)
            {
                // Here overlapPhase means OverlayPhases with several groups. The window starts at
                // the earliest T0 and ends one past the furthest T0 + TReBase. For example, phases
                // at T0 = 100 and 900 with TReBase = 600 give frames 100 to 1500, which is 1401
                // samples.
                plotBaseID = int.MaxValue;
                if (phasesToPlot != null)
                {
                    plotBaseID = Math.Min(phasesToPlot.Select(s => s.T0).Min(), plotBaseID);
                    plotEnd = Math.Max(phasesToPlot.Select(s => s.T0 + s.TReBase).Max() + 1, plotEnd);
                }
            }
            else
            {
                // Without overlay the window is the whole recording, so index equals frame.
                plotBaseID = 0;
                plotEnd = (int)dataAccessor.FrameCount;
            }
            foreach (var sg in speligroups)
            {
                var allPointsFiltered = new double[plotEnd - plotBaseID];
                var allPointsNoFilteredSat = new double[plotEnd - plotBaseID];
                var speliCount = 0;
                var allPointsFittedSatY = new double[plotEnd - plotBaseID];
                foreach (var pg in sg)
                {
                    foreach (var _spot in pg)
                    {
                        var (_curve, _curvesat, filtered) = dataAccessor[_spot, options.DenoiseCurves, options.CorrectBaseline, options.PlottingUnit];

                        if (options.TearCurves)
                        {
                            _curve.Tear(tearLoc.Item1, tearLoc.Item2);
                            _curvesat.Tear(tearLoc.Item1, tearLoc.Item2);
                            filtered.Tear(tearLoc.Item1, tearLoc.Item2);
                        }

                        // Same 24-sample baseline as in the export loop. baseline is reassigned for
                        // each spot and applied to that spot only.
                        baseline = _curvesat.Skip(phasesToPlot.Min(s => s.T0)).Take(24).Average();

                        /* get y data for fitting */
                        var fittingData = kinetics?.FittingResults[_spot.Row][_spot.Col] as SampleSpotKinetics;
                        if (fittingData != null)
                        {
                            foreach (var (st, _, _, ydats) in fittingData.PlottingData)
                            {
                                for (int i = 0; i < ydats.Length; i++)
                                {
                                    // Segment frames are shifted into window coordinates, and
                                    // writing stops at the window end.
                                    if (st - plotBaseID + i >= allPointsFittedSatY.Length) break;
                                    allPointsFittedSatY[st - plotBaseID + i] = ydats[i];
                                }
                            }
                            // The array is replaced by a copy scaled by 100 in RU and cut at the
                            // last segment's Item2 minus plotBaseID. Later spots write into this
                            // shorter array and overwrite its values rather than adding to them.
                            allPointsFittedSatY = allPointsFittedSatY.Select(s => options.PlottingUnit == UnitMode.RU ? s * 100 : s).Take(fittingData.PlottingData.Last().Item2 - plotBaseID).ToArray();
                        }


                        // Sums both the shifted values and their squares, so mean and spread come
                        // from a single pass.
                        for (int i = 0; i < plotEnd - plotBaseID; i++)
                        {
                            allPointsFiltered[i] += _curvesat[plotBaseID + i] - baseline;
                            allPointsNoFilteredSat[i] += Math.Pow(_curvesat[plotBaseID + i] - baseline, 2);
                        }

                        speliCount++;
                    }
                }

                /* average */
                for (int i = 0; i < plotEnd - plotBaseID; i++)
                {
                    allPointsFiltered[i] /= speliCount;
                    allPointsNoFilteredSat[i] /= speliCount;
                    // This is the population standard deviation, computed as the square root of
                    // the mean of squares minus the squared mean. For values 1 and 3 the mean is 2
                    // and the mean of squares is 5, so the result is sqrt(5 - 4) = 1.
                    allPointsNoFilteredSat[i] = Math.Sqrt(allPointsNoFilteredSat[i] - allPointsFiltered[i] * allPointsFiltered[i]);
                }

                processedData.Add(sg.Key, (allPointsFiltered, allPointsNoFilteredSat, allPointsFittedSatY));
            }

            var cidx = options.ColorInitID;
            foreach (var kvp in processedData)
            {
                var xData = new List<int>();
                // X values are 0-based indices into the window, so in the window view frame f is
                // drawn at f - plotBaseID.
                xData.AddRange(ScottPlot.Generate.Consecutive(kvp.Value.YsMean.Length, 1, 0).Select(x => (int)x));
                var clor = ColorScheme.GetColor(cidx++);
                if (options.DenoiseCurves)
                {
                    var sig = canvas.Add.SignalXY(xData.ToArray(), kvp.Value.YsMean, color: clor);
                    sig.LineWidth = 3;

                    // A legend entry is set only for denoised curves, and not when legendTextExtra
                    // starts with a backspace character. An empty legendTextExtra gives just the
                    // group name.
                    if (legendTextExtra != "\b" && (!(legendTextExtra.StartsWith("\b") && legendTextExtra != string.Empty)))
                    {
                        sig.LegendText = kvp.Key + legendTextExtra;
                    }
                }
                else
                {
                    // Curves that are not denoised get no legend text and a reduced alpha.
                    clor = clor.WithAlpha(128);
                    canvas.Add.SignalXY(xData.ToArray(), kvp.Value.YsMean, color: clor);
                }

                // With a single spot every spread value is exactly zero, because the mean of
                // squares equals the squared mean. The sum is then zero and no band is drawn.
                if (kvp.Value.YsStdev.Sum() != 0)
                {
                    // The band samples every 40th point, giving (plotEnd - plotBaseID) / 40
                    // points. For example, 1401 samples give 35 points at x = 0 to 1360.
                    int n = 40;
                    double[] xs2 = new double[(plotEnd - plotBaseID) / n];
                    for (int i = 0; i < xs2.Length; i++)
                        xs2[i] = i * n;
                    double[] ys2 = new double[xs2.Length];
                    double[] es2 = new double[xs2.Length];
                    for (int i = 0; i < xs2.Length; i++)
                    {
                        int point = i * n;
                        ys2[i] = kvp.Value.YsMean[point] + kvp.Value.YsStdev[point];
                        es2[i] = kvp.Value.YsMean[point] - kvp.Value.YsStdev[point];
                    }

                    var fill = canvas.Add.FillY(xs2, es2, ys2);
                    fill.FillColor = clor.WithAlpha(.2);
                    fill.LineStyle = LineStyle.None;
                }

                // The fitted curve is drawn only in the window view, and only when it is not a
                // single repeated value. An all-zero array from spots without fits is therefore
                // skipped.
                if (kvp.Value.YsFitted.Distinct().Count() != 1 && overlapPhase)
                {
                    var xd = Enumerable.Range(0, kvp.Value.YsFitted.Length).ToArray();
                    canvas.Add.SignalXY(xd, kvp.Value.YsFitted, clor);
                }
            }

            if (overlapPhase)
            {
                canvas.Axes.AutoScale();
            }
            else
            {
                /* set internal axis */
                var baseID = phasesToPlot.Select(s => s.T0).Min();
                var endID = phasesToPlot.Select(s => s.T0 + s.TReBase).Max();


                canvas.Axes.SetLimits(baseID, endID);
            }

            if (options.LegendPosition != null)
            {
                canvas.ShowLegend(options.LegendPosition.Value);
            }

            canvas.HideGrid();

            /* zero line */
            canvas.Add.HorizontalLine(0, 1, Color.FromColor(System.Drawing.Color.Black));

            // Marker x positions must match the curve indices. Phase frames are shifted by the
            // earliest T0 in the window view and left absolute in the full-length view.
            var firstPhaseID = phasesToPlot.Select(s => s.T0).Min();

            if (!overlapPhase)
            {
                firstPhaseID = 0;
            }

            // Y is autoscaled first so that GetDataLimits reflects the curves just drawn. The
            // arrow length starts at one eighth of the y data range.
            canvas.Axes.AutoScaleY();
            var yrange = canvas.Axes.GetDataLimits();
            var pTmin = yrange.Bottom;
            var PeakHeight = (yrange.Top - pTmin) / 8;
            if (phasesToPlot != null)
            {
                if (options.TimePointMarkerLevel != PlottingOptions.MarkerLevel.None)
                {
                    foreach (var phase in phasesToPlot)
                    {
                        // Ymax is the largest group mean over Right / 18 samples starting at
                        // injection. Ymin is the largest group mean over the first 50 samples
                        // after injection. Half their difference replaces PeakHeight when it is
                        // larger, and the larger value carries on to later phases.
                        var Ymax = processedData.Select(it => it.Value.YsMean.Skip(phase.T0 + phase.TStart - firstPhaseID).Take((int)(canvas.Axes.GetDataLimits().Right / 18)).Max()).Max();
                        var Ymin = processedData.Select(it => it.Value.YsMean.Skip(phase.T0 + phase.TStart - firstPhaseID).Take(50).Max()).Max();
                        if (PeakHeight < (Ymax - Ymin) / 2)
                        {
                            PeakHeight = (Ymax - Ymin) / 2;
                        }

                        // The arrow tip sits at the largest group mean over the 50 samples before
                        // injection. If the start index is negative, Skip starts from index 0.
                        var peakValue = processedData.Select(it => it.Value.YsMean.Skip(phase.T0 + phase.TStart - firstPhaseID - 50).Take(50).Max()).Max();

                        var plottingStr = phase.ConcentrationWithUnit;
                        // Two spaces keep the Insert at Length - 2 below within range for an empty
                        // concentration string.
                        if (plottingStr == string.Empty)
                        {
                            plottingStr = "  ";
                        }

                        var pt = new ScottPlot.Coordinates(phase.T0 + phase.TStart - firstPhaseID, peakValue);
                        var pt2 = pt.WithDelta(0, PeakHeight);
                        var l = canvas.Add.Arrow(pt2, pt);
                        l.ArrowheadWidth = 4;
                        l.ArrowLineWidth = 2;
                        l.ArrowWidth = 0;
                        l.ArrowLineColor = ScottPlot.Colors.Black;

                        // A line break is inserted before the last two characters, so "10 nM"
                        // becomes "10 " and "nM" on separate lines. The label is placed 480 x
                        // units left of the injection at the arrow's top, aligned upper right.
                        var t = canvas.Add.Text(plottingStr.Insert(plottingStr.Length - 2, "\n"), new Coordinates(phase.T0 + phase.TStart - firstPhaseID - 480, peakValue + PeakHeight));
                        t.Alignment = Alignment.UpperRight;
                    }
                }
            }
            // The final autoscale of both axes sets the visible range to the extent of everything
            // drawn.
            canvas.Axes.AutoScaleY();
            canvas.Axes.AutoScaleX();
        }
        /// <summary>
        /// Plot microfluid time-dependant events in sum signal
        /// </summary>
        private static void PlotMarkersPhaseOverlapped(Plot canvas, PlottingOptions.MarkerLevel markerLevel, SampleFlowPhase phase)
        {
            // Marker levels cascade through goto. All adds the T1–T2 and T3–T4 spans, then each
            // lower level adds its own lines, so InjectionOnly draws just the TStart line and All
            // draws everything.
            switch (markerLevel)
            {
                case PlottingOptions.MarkerLevel.None:
                    break;
                case PlottingOptions.MarkerLevel.All:
                    {
                        canvas.Add.HorizontalSpan(phase.T1, phase.T2, ScottPlot.Colors.Yellow.WithAlpha(0.2));
                        canvas.Add.HorizontalSpan(phase.T3, phase.T4, ScottPlot.Colors.Blue.WithAlpha(0.2));
                        goto case PlottingOptions.MarkerLevel.AllKeyPotins;
                    }
                case PlottingOptions.MarkerLevel.AllKeyPotins:
                    {
                        /* phase end */
                        var l2 = canvas.Add.VerticalLine(phase.TEnd, 1, ScottPlot.Colors.Black);
                        l2.LabelText = "End";
                        l2.LabelOppositeAxis = true;
                        // The TFin line is labelled Regen and drawn on the opposite axis like the
                        // other labels.
                        var l3 = canvas.Add.VerticalLine(phase.TFin, 1, ScottPlot.Colors.Black);
                        l3.LabelText = "Regen";
                        l3.LabelOppositeAxis = true;
                        goto case PlottingOptions.MarkerLevel.InjectionAndPeak;
                    }
                case PlottingOptions.MarkerLevel.InjectionAndPeak:
                    {
                        var l4 = canvas.Add.VerticalLine(phase.TPeak, 1, ScottPlot.Colors.Black);
                        l4.LabelText = "Peak";
                        l4.LabelOppositeAxis = true;
                        goto case PlottingOptions.MarkerLevel.InjectionOnly;
                    }
                case PlottingOptions.MarkerLevel.InjectionOnly:
                    {
                        var l5 = canvas.Add.VerticalLine(phase.TStart, 1, ScottPlot.Colors.Black);
                        l5.LabelText = "Injection";
                        l5.LabelOppositeAxis = true;
                        break;
                    }
            }
        }
        /// <summary>
        /// Uses the same cascade as PlotMarkersPhaseOverlapped, but the markers can be dragged.
        /// Start positions come from the last phase, and each release handler writes the dragged X,
        /// truncated to int, into every phase in phases.
        /// </summary>
        private static void PlotMarkersPhaseOverlappedEnableEditing(Plot canvas, PlottingOptions.MarkerLevel markerLevel, IEnumerable<SampleFlowPhase> phases)
        {
            // phases is enumerated again inside every handler, so the sequence has to stay valid
            // after this method returns.
            var phase = phases.Last();

            // Clearing the event first stops markers from an earlier plot from still editing
            // phases on release. Every handler below is then added with +=.
            canvas.HandleReleased = null;

            switch (markerLevel)
            {
                case PlottingOptions.MarkerLevel.None:
                    break;
                case PlottingOptions.MarkerLevel.All:
                    {
                        var spanOn = canvas.Add.InteractiveHorizontalSpan(phase.T1, phase.T2);
                        spanOn.FillStyle.Color = ScottPlot.Colors.Yellow.WithAlpha(0.2);
                        spanOn.LineStyle.Width = 0;

                        var spanOff = canvas.Add.InteractiveHorizontalSpan(phase.T3, phase.T4);
                        spanOff.FillStyle.Color = ScottPlot.Colors.Blue.WithAlpha(0.2);
                        spanOff.LineStyle.Width = 0;

                        /* draw span */
                        canvas.HandleReleased += (s, e) =>
                        {
                            // e.Parent identifies the released span, and both of its edges are
                            // copied into every phase.
                            if (e.Parent == spanOn)
                            {
                                foreach (var p in phases)
                                    p.T1 = (int)spanOn.X1;
                                foreach (var p in phases)
                                    p.T2 = (int)spanOn.X2;
                            }
                            else if (e.Parent == spanOff)
                            {
                                foreach (var p in phases)
                                    p.T3 = (int)spanOff.X1;
                                foreach (var p in phases)
                                    p.T4 = (int)spanOff.X2;
                            }
                        };
                        goto case PlottingOptions.MarkerLevel.AllKeyPotins;
                    }
                case PlottingOptions.MarkerLevel.AllKeyPotins:
                    {
                        // The TEnd and TFin lines share a single handler, which checks which line
                        // was released.
                        var vled = canvas.Add.InteractiveVerticalLine(phase.TEnd);
                        vled.LineStyle.Color = ScottPlot.Colors.Black;
                        vled.LineStyle.Width = 1;
                        var vlrg = canvas.Add.InteractiveVerticalLine(phase.TFin);
                        vlrg.LineStyle.Color = ScottPlot.Colors.Black;
                        vlrg.LineStyle.Width = 1;
                        /* phase end */
                        canvas.HandleReleased += (s, e) =>
                        {
                            if (e.Parent == vled)
                            {
                                foreach (var p in phases)
                                    p.TEnd = (int)vled.X;
                            }
                            else if (e.Parent == vlrg)
                            {
                                foreach (var p in phases)
                                    p.TFin = (int)vlrg.X;
                            }
                        };

                        goto case PlottingOptions.MarkerLevel.InjectionAndPeak;
                    }
                case PlottingOptions.MarkerLevel.InjectionAndPeak:
                    {
                        // The peak marker writes to TPeak in every phase when released.
                        var vlpk = canvas.Add.InteractiveVerticalLine(phase.TPeak);
                        vlpk.LineStyle.Color = ScottPlot.Colors.Black;
                        vlpk.LineStyle.Width = 1;


                        /* peak */
                        canvas.HandleReleased += (s, e) =>
                        {
                            if (e.Parent == vlpk)
                            {
                                foreach (var p in phases)
                                    p.TPeak = (int)vlpk.X;
                            }
                        };
                        goto case PlottingOptions.MarkerLevel.InjectionOnly;
                    }
                case PlottingOptions.MarkerLevel.InjectionOnly:
                    {
                        // The injection marker writes to TStart, which the overlay and tear
                        // offsets elsewhere in this class are derived from.
                        var vlst = canvas.Add.InteractiveVerticalLine(phase.TStart);
                        vlst.LineStyle.Color = ScottPlot.Colors.Black;
                        vlst.LineStyle.Width = 1;
                        /* start */
                        canvas.HandleReleased += (s, e) =>
                        {
                            if (e.Parent == vlst)
                            {
                                foreach (var p in phases)
                                    p.TStart = (int)vlst.X;
                            }
                        };
                        break;
                    }
            }
        }

        /// <summary>
        /// For each group, draws the raw curve labelled Original and the indexer's third curve
        /// labelled Satellite, using the same single-group overlay layout or full-length traces as
        /// NRefreshPlot. It returns early for a null accessor or no spots, and shows a text note
        /// instead of the plot above the curve limit.
        /// </summary>
        public static void NRefreshOriginalPlot(this Plot canvas, CPUBasedProcessor dataAccessor, IReadOnlyList<SampleSpotDisplayModel> spotsToPlot, IReadOnlyList<SampleFlowPhase> phasesToPlot,
            FittingResultGroup kinetics = null, PlottingOptions? nullableOption = null)
        {
            if (dataAccessor == null || spotsToPlot.Count == 0) return;
            var options = nullableOption ?? new PlottingOptions();
            // overlapPhase stays false in this method, so the code after the overlay branch always
            // spans every frame.
            bool overlapPhase = false;

            var speligroups = spotsToPlot.GroupBy(s => (s.Name, s.PlatePosition)).GroupBy(s => s.Key.Name);
            // The sum of the group sizes equals spotsToPlot.Count, so the limit applies per spot.
            if (speligroups.Select(s => s.Count()).Sum() > options.NumberOfCurveLimit)
            {
                _ = canvas.Add.Text("Too many spots, refresh manually (Slow).", 1, 1);
                canvas.Axes.AutoScale();
                return;
            }
            _ = canvas.Axes.GetLimits();


            /* Get the finest i-point for tear operation*/
            var tearPhase = FindTearPhase(phasesToPlot);
            // Same tear pair as in NRefreshPlot: (FPS * 2, FPS * 4) without a valid phase,
            // otherwise (T0, 1 + TStart / 2).
            var tearLoc = tearPhase == null
                ? (dataAccessor.FPS * 2, dataAccessor.FPS * 4)
                : (tearPhase.T0, 1 + tearPhase.TStart / 2);

            /* Custom ticker */
            canvas.Axes.Bottom.TickGenerator = Generator;
            /* show overlapped phase data */
            if (options.OverlayPhases && speligroups.Count() == 1)
            {
                var fittedXPoints = new Dictionary<SampleFlowPhase, List<double[]>>();
                var yDatsSat = new Dictionary<SampleFlowPhase, List<double[]>>();
                foreach (var sg in speligroups)
                {
                    fittedXPoints.Clear();

                    yDatsSat.Clear();
                    foreach (var _phase in phasesToPlot)
                    {
                        fittedXPoints.Add(_phase, new List<double[]>());

                        yDatsSat.Add(_phase, new List<double[]>());
                    }
                    foreach (SampleSpotDisplayModel spot in sg.SelectMany(it => it))
                    {

                        var (_curve, _, filtered) = dataAccessor[spot, options.DenoiseCurves, options.CorrectBaseline, options.PlottingUnit];

                        foreach (var _phase in phasesToPlot)
                        {
                            // Raw and filtered slices of the same phase get identical slicing and
                            // tearing, so their indices line up.
                            var touta = (_curve).Skip(_phase.T0).Take(_phase.TReBase).ToArray();
                            if (options.TearCurves)
                            {
                                touta.Tear(_phase.TStart * 9 / 10, _phase.TStart / 10);
                            }
                            fittedXPoints[_phase].Add(touta);
                            var outa = (filtered).Skip(_phase.T0).Take(_phase.TReBase).ToArray();
                            if (options.TearCurves)
                            {
                                outa.Tear(_phase.TStart * 9 / 10, _phase.TStart / 10);
                            }

                            yDatsSat[_phase].Add(outa);
                        }
                    }
                }

                foreach (var kvp in fittedXPoints)
                {
                    // FirstOrDefault handles a phase with no slices by producing an empty mean
                    // curve.
                    var xLen = kvp.Value.FirstOrDefault()?.Length ?? 0;
                    var xDataMean = Enumerable.Range(0, xLen).Select(s => kvp.Value.Select(s1 => s1[s]).Mean());

                    // No explicit color is given, so the plot picks one. The Satellite curve and
                    // both bands reuse sig.Color so each phase reads as one color.
                    var sig = canvas.Add.Signal(xDataMean.ToArray());
                    sig.LineWidth = 3;


                    sig.LegendText = kvp.Key.Name + " " + kvp.Key.ConcentrationAnyType + " Original";
                    if (kvp.Value.Count > 1)
                    {
                        var fillData = Enumerable.Range(0, xLen / 10 - 1).Select(s =>
                        {
                            var (m, std) = kvp.Value.Select(s1 => s1[s * 10]).MeanStandardDeviation();
                            return ((double)s * 10, m + std, m - std);
                        }).ToList();
                        var fillus = canvas.Add.FillY(fillData);
                        fillus.FillColor = sig.Color.WithAlpha(.2);
                        fillus.LineStyle = LineStyle.None;
                    }

                    // Satellite means are taken per index up to the Original slice length xLen.
                    var xDataMeanYs = Enumerable.Range(0, xLen).Select(s => yDatsSat[kvp.Key].Select(s1 => s1[s]).Mean());
                    canvas.Add.Signal(xDataMeanYs.ToArray(), color: sig.Color).LegendText = kvp.Key.Name + " " + kvp.Key.ConcentrationAnyType + " Satellite";
                    /* fill */
                    if (yDatsSat[kvp.Key].Count > 1)
                    {
                        var fillData = Enumerable.Range(0, xLen / 10 - 1).Select(s =>
                        {
                            var (m, std) = yDatsSat[kvp.Key].Select(s1 => s1[s * 10]).MeanStandardDeviation();
                            return ((double)s * 10, m + std, m - std);
                        }).ToList();
                        var fillus = canvas.Add.FillY(fillData);
                        fillus.FillColor = sig.Color.WithAlpha(.2);
                        fillus.LineStyle = LineStyle.None;
                    }
                }



                /* overlapped phase phase information */
                if (options.EnableTimelineEditing)
                {
                    PlotMarkersPhaseOverlappedEnableEditing(canvas, options.TimePointMarkerLevel, phasesToPlot);
                }
                else
                {
                    PlotMarkersPhaseOverlapped(canvas, options.TimePointMarkerLevel, phasesToPlot.Last());
                }
                if (options.LegendPosition != null)
                {
                    canvas.ShowLegend(options.LegendPosition.Value);
                }
                // Autoscales the overlay view before the zero line is added.
                canvas.Axes.AutoScale();
                canvas.HideGrid();

                /* zero line */
                canvas.Add.HorizontalLine(0, 1, Color.FromColor(System.Drawing.Color.Black));

                return;
            }

            /* compute xjusted data base */
            var processedData = new Dictionary<string, (double[], double[], double[], double[])>();
            var plotBaseID = 0;
            var plotEnd = 0;
            var bl = 0d;

            if (overlapPhase)
            {
                plotBaseID = int.MaxValue;
                if (phasesToPlot != null)
                {
                    plotBaseID = Math.Min(phasesToPlot.Select(s => s.T0).Min(), plotBaseID);
                    plotEnd = Math.Max(phasesToPlot.Select(s => s.T0 + s.TReBase).Max() + 1, plotEnd);
                }
            }
            else
            {
                plotBaseID = 0;
                plotEnd = (int)dataAccessor.FrameCount;
            }
            foreach (var sg in speligroups)
            {
                var plotAllPoints = new double[plotEnd - plotBaseID];
                var plotAllPoints2 = new double[plotEnd - plotBaseID];
                var plotAllPoints2Sat = new double[plotEnd - plotBaseID];
                var plotAllPointsSat = new double[plotEnd - plotBaseID];
                var speliCount = 0;
                foreach (var pg in sg)
                {
                    foreach (var _spot in pg)
                    {
                        var (_curve, _curvesat, filtered) = dataAccessor[_spot, options.DenoiseCurves, options.CorrectBaseline, options.PlottingUnit];

                        if (options.TearCurves)
                        {
                            _curve.Tear(tearLoc.Item1, tearLoc.Item2);
                            _curvesat.Tear(tearLoc.Item1, tearLoc.Item2);
                            filtered.Tear(tearLoc.Item1, tearLoc.Item2);
                        }

                        // The baseline comes from the satellite curve but is subtracted from the
                        // raw and filtered curves.
                        bl = _curvesat.Skip(phasesToPlot.Min(s => s.T0)).Take(24).Average();

                        for (int i = 0; i < plotEnd - plotBaseID; i++)
                        {
                            plotAllPoints[i] += _curve[plotBaseID + i] - bl;
                            plotAllPointsSat[i] += Math.Pow(_curve[plotBaseID + i] - bl, 2);

                            plotAllPoints2[i] += filtered[plotBaseID + i] - bl;
                            plotAllPoints2Sat[i] += Math.Pow(filtered[plotBaseID + i] - bl, 2);
                        }

                        speliCount++;
                    }
                }

                /* average */
                for (int i = 0; i < plotEnd - plotBaseID; i++)
                {
                    plotAllPoints[i] /= speliCount;
                    plotAllPointsSat[i] /= speliCount;
                    // Population standard deviation as in NRefreshPlot. For values 2 and 4 this
                    // gives sqrt(10 - 9) = 1.
                    plotAllPointsSat[i] = Math.Sqrt(plotAllPointsSat[i] - plotAllPoints[i] * plotAllPoints[i]);

                    plotAllPoints2[i] /= speliCount;
                    plotAllPoints2Sat[i] /= speliCount;
                    plotAllPoints2Sat[i] = Math.Sqrt(plotAllPoints2Sat[i] - plotAllPoints2[i] * plotAllPoints2[i]);
                }

                processedData.Add(sg.Key, (plotAllPoints, plotAllPointsSat, plotAllPoints2, plotAllPoints2Sat));
            }

            /* make plot */
            var cidx = 0;
            // The palette index starts at 0 here, independent of ColorInitID.
            foreach (var kvp in processedData)
            {
                var xData = new List<int>();
                xData.AddRange(ScottPlot.Generate.Consecutive(kvp.Value.Item1.Length, 1, 0).Select(x => (int)x));
                var clor = ColorScheme.GetColor(cidx++);
                var sig = canvas.Add.SignalXY(xData.ToArray(), kvp.Value.Item1, color: clor);
                sig.LegendText = kvp.Key + " Original";
                sig.LineWidth = 3;
                var sig2 = canvas.Add.SignalXY(xData.ToArray(), kvp.Value.Item3, color: clor);
                sig2.LegendText = kvp.Key + " Satellite";
                sig2.LineWidth = 1;
                // Both bands are drawn only when the raw spread is non-zero, which requires at
                // least two spots. The filtered band uses the same condition.
                if (kvp.Value.Item2.Sum() != 0)
                {
                    int n = 40;
                    // The band samples every 40th frame, so 4000 frames give 100 points at x = 0
                    // to 3960.
                    double[] xs2 = new double[(plotEnd - plotBaseID) / n];
                    for (int i = 0; i < xs2.Length; i++)
                        xs2[i] = i * n;
                    double[] ys2 = new double[xs2.Length];
                    double[] es2 = new double[xs2.Length];
                    double[] ys3 = new double[xs2.Length];
                    double[] es3 = new double[xs2.Length];
                    for (int i = 0; i < xs2.Length; i++)
                    {
                        int point = i * n;
                        ys2[i] = kvp.Value.Item1[point] + kvp.Value.Item2[point];
                        es2[i] = kvp.Value.Item1[point] - kvp.Value.Item2[point];
                        ys3[i] = kvp.Value.Item3[point] + kvp.Value.Item4[point];
                        es3[i] = kvp.Value.Item3[point] - kvp.Value.Item4[point];
                    }
                    var fill = canvas.Add.FillY(xs2, es2, ys2);
                    fill.FillColor = sig.Color.WithAlpha(.2);
                    fill.LineStyle = LineStyle.None;
                    var fill2 = canvas.Add.FillY(xs2, es3, ys3);
                    fill2.FillColor = sig.Color.WithAlpha(.2);
                    fill2.LineStyle = LineStyle.None;
                }
            }

            if (overlapPhase)
            {
                canvas.Axes.AutoScale();
            }
            else
            {
                /* set internal axis */
                var baseID = phasesToPlot.Select(s => s.T0).Min();
                var endID = phasesToPlot.Select(s => s.T0 + s.TReBase).Max();


                canvas.Axes.SetLimits(baseID, endID);
            }

            if (options.LegendPosition != null)
            {
                canvas.ShowLegend(options.LegendPosition.Value);
            }

            canvas.HideGrid();

            /* zero line */
            canvas.Add.HorizontalLine(0, 1, Color.FromColor(System.Drawing.Color.Black));

            if (!overlapPhase && phasesToPlot != null)
            {
                foreach (var phase in phasesToPlot)
                {
                    // Shades each phase from TBase + TFin to TBase + TReBase in light gray.
                    canvas.Add.HorizontalSpan(phase.TBase + phase.TFin, phase.TBase + phase.TReBase, color: Colors.Gray.WithAlpha(0.1));

                }
            }
            canvas.Axes.AutoScaleY();
            canvas.Axes.AutoScaleY();
            canvas.Axes.AutoScaleX();
        }

        /// <summary>
        /// Builds a slide plot of full-length curves. Every spot is read denoised and
        /// baseline-corrected in the default unit, and each curve is shifted so its value at the
        /// tear index is zero. Group means and spread bands are drawn as in NRefreshPlot, then one
        /// non-draggable SampleFlowPhasePlotControl is added per phase.
        /// </summary>
        public static void PowerPointExport(this Plot plot, CPUBasedProcessor dataAccessor, IReadOnlyList<SampleSpotDisplayModel> spotsToPlot, IReadOnlyList<SampleFlowPhase> phasesToPlot)
        {
            var speligroups = spotsToPlot.GroupBy(s => (s.Name, s.PlatePosition)).GroupBy(s => s.Key.Name);
            var tPhase = FindTearPhase(phasesToPlot);
            // dataAccessor?.FPS makes this pair nullable. The .Value below and the direct
            // FrameCount reads mean dataAccessor must not be null.
            var locTear = tPhase == null
                ? (dataAccessor?.FPS * 2, dataAccessor?.FPS * 4)
                : (tPhase.T0, 1 + tPhase.TStart / 2);
            int index = 0;

            // Band x positions are shared by all groups: FrameCount / 40 points, each 40 frames
            // apart.
            int n = 40;
            double[] xs2 = new double[dataAccessor.FrameCount / n];
            for (int i = 0; i < xs2.Length; i++)
                xs2[i] = i * n;
            foreach (var spGroup in speligroups)
            {
                // A new Category20 is created per group, so colors follow group order from index 0
                // and do not use ColorScheme.
                var color = new Category20().GetColor(index++);

                var speliIndex = 0;

                long lens = dataAccessor.FrameCount;

                double[] bl1 = new double[lens];
                double[] bl2 = new double[lens];


                foreach (var pg in spGroup)
                {
                    foreach (var _spot in pg)
                    {
                        var (_, _curvesat, _) = dataAccessor[_spot, true, true, UnitMode.Default];

                        // The reference index is the sum of the pair. A tear phase with T0 = 500
                        // and TStart = 100 gives 500 + 51 = 551, and with no valid phase the index
                        // is FPS * 6. The whole curve is shifted so that this sample becomes zero.
                        var tearValue = _curvesat[(locTear.Item1 + locTear.Item2).Value];
                        for (int i = 0; i < _curvesat.Length; i++)
                        {
                            _curvesat[i] -= tearValue;
                        }

                        for (int i = 0; i < lens; i++)
                        {
                            bl1[i] += _curvesat[i];
                            bl2[i] += _curvesat[i] * _curvesat[i];
                        }
                        speliIndex++;
                    }
                }
                for (int i = 0; i < lens; i++)
                {
                    bl1[i] /= speliIndex;
                    bl2[i] /= speliIndex;
                    // Population standard deviation per frame, computed the same way as in the
                    // refresh methods.
                    bl2[i] = Math.Sqrt(bl2[i] - bl1[i] * bl1[i]);
                }

                var xData2 = new List<int>();
                xData2.AddRange(ScottPlot.Generate.Consecutive(bl1.Length, 1, 0).Select(x => (int)x));
                var a = plot.Add.SignalXY(xData2.ToArray(), bl1, color: color);
                a.LegendText = spGroup.Key;
                /* fill */
                var ys2 = new double[xs2.Length];
                var es2 = new double[xs2.Length];
                for (int i = 0; i < xs2.Length; i++)
                {
                    int point = i * n;
                    ys2[i] = bl1[point] + bl2[point];
                    es2[i] = bl1[point] - bl2[point];
                }
                var fill = plot.Add.FillY(xs2, es2, ys2);
                fill.FillColor = color.WithAlpha(.2);
                fill.LineStyle = LineStyle.None;
                a.LineWidth = 3;
            }
            plot.ShowLegend(Alignment.UpperLeft);

            var firstPhaseID = phasesToPlot.Select(s => s.T0).Min();
            var endPhaseID = phasesToPlot.Select(s => s.T0 + s.TReBase).Max();
            plot.Axes.SetLimits(firstPhaseID, endPhaseID);
            var vtls = new List<SampleFlowPhasePlotControl>();
            // One control is created per phase with fixed flags. The links below connect every
            // control to every other and to itself.
            foreach (var phase in phasesToPlot)
            {
                vtls.Add(new SampleFlowPhasePlotControl(plot, phase, false, true,
                    null));
            }
            foreach (var v1 in vtls)
            {
                foreach (var v2 in vtls)
                {
                    v1.LinkModelPhase(v2);
                }
            }


            // All dragging is switched off so the exported slide shows a fixed timeline.
            foreach (var v in vtls)
            {
                v.BaseDraggingEnabled = false;
                v.FittingWrapDraggingEnabled = false;
                v.AnchorDraggingEnabled = false;
            }

            // X is set to show the first phase from TBase to TBase + TReBase, replacing the limits
            // set after the legend.
            plot.Axes.SetLimitsX(phasesToPlot.First().TBase, phasesToPlot.First().TBase + phasesToPlot.First().TReBase);
            plot.Axes.AutoScaleY();
        }
        /// <summary>
        /// Builds an overlay slide for one spot group. Each phase's satellite slice starts at T0
        /// and is always torn at (TStart * 9 / 10, TStart / 10). Slices are averaged per index
        /// across spots, with a band every 10th sample when there are several spots.
        /// </summary>
        public static void PowerPointExport(this Plot plot, CPUBasedProcessor dataAccessor, IGrouping<string, SampleSpotDisplayModel> spotGroup, IReadOnlyList<SampleFlowPhase> phasesToPlot)
        {
            var sg = spotGroup.ToList();


            var fittedpt = new Dictionary<SampleFlowPhase, List<double[]>>();
            foreach (var _phase in phasesToPlot)
            {
                fittedpt.Add(_phase, new List<double[]>());
            }
            foreach (SampleSpotDisplayModel spot in sg)
            {

                var (_, _curvesat, _) = dataAccessor[spot, true, true, UnitMode.Default];

                foreach (var _phase in phasesToPlot)
                {
                    // The slice is TReBase samples long starting at T0, so 0 on the x axis is the
                    // phase start.
                    var touta = (_curvesat).Skip(_phase.T0).Take(_phase.TReBase).ToArray();
                    touta.Tear(_phase.TStart * 9 / 10, _phase.TStart / 10);
                    fittedpt[_phase].Add(touta);
                }
            }

            try
            {
                var legendItems = new List<LegendItem>();
                foreach (var kvp in fittedpt)
                {
                    var xLen = kvp.Value.FirstOrDefault()?.Length ?? 0;
                    var xDataMean = Enumerable.Range(0, xLen).Select(s => kvp.Value.Select(s1 => s1[s]).Mean());

                    var sig = plot.Add.Signal(xDataMean.ToArray());

                    sig.LegendText = kvp.Key.Name + " " + kvp.Key.ConcentrationAnyType;
                    if (kvp.Value.Count > 1)
                    {
                        var fillData = Enumerable.Range(0, xLen / 10 - 1).Select(s =>
                        {
                            var (m, std) = kvp.Value.Select(s1 => s1[s * 10]).MeanStandardDeviation();
                            return ((double)s * 10, m + std, m - std);
                        }).ToList();
                        var fillus = plot.Add.FillY(fillData);
                        fillus.FillColor = sig.Color.WithAlpha(.2);
                        fillus.LineStyle = LineStyle.None;
                    }
                }
                // The legend font is enlarged for slide use before the legend is shown.
                plot.Legend.FontSize = 15;

                plot.ShowLegend(legendItems, Alignment.UpperLeft);
                plot.Axes.AutoScale();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the first phase whose CheckIsValid(long.MaxValue) is true, or null when none
        /// passes, including for an empty sequence. Callers then fall back to tear positions based
        /// on FPS.
        /// </summary>
        private static SampleFlowPhase FindTearPhase(IEnumerable<SampleFlowPhase> plottingPhases)
        {
            foreach (var item in plottingPhases)
            {
                if (item.CheckIsValid(long.MaxValue))
                {
                    return item;
                }
            }
            return null;
        }
    }
}
