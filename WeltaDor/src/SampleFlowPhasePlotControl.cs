/*
 * Draws one SampleFlowPhase on a ScottPlot plot as vertical lines for base, rebase, start, peak,
 * end and fin, and two horizontal spans for T1–T2 and T3–T4, and keeps the plot and the phase data
 * in step. Times are stored relative to TBase, so every plot coordinate is the stored value plus
 * TBase. A time setter writes the value to every linked IFlowPhaseTimeControl, including the
 * reference phase linked in the constructor. It then moves its own plot item and pushes
 * neighbouring items so the plot keeps the order start, T1, T2, peak, T3, T4, end, fin, rebase.
 * WrapMode and the dragging flags decide which items are shown and which can be dragged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.Statistics;
using ScottPlot;
using ScottPlot.Plottables;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace WeltaDor
{
    /// <summary>
    /// Represents a plot control for visualizing a Sample Flow Phase, 
    /// including timeline lines, fitting range spans, and a timebase marker.
    /// Implements IFlowPhaseTimeControl to standardize time-related control.
    /// </summary>
    /// <remarks>
    /// Changes to the time attributes are propagated to all linked phase control instances.
    /// </remarks>
    public class SampleFlowPhasePlotControl : IFlowPhaseTimeControl
    {
        /// <summary>
        /// Controls whose times are kept equal to this one. It starts with the reference phase, so
        /// writes that pass through this set also update referencePhase. The HashSet ignores
        /// repeated links.
        /// </summary>
        private ICollection<IFlowPhaseTimeControl> linkedModels;
        /// <summary>
        /// Every time getter reads from here. Its times are stored relative to TBase.
        /// </summary>
        private SampleFlowPhase referencePhase;

        /// <summary>
        /// Used as timebase relative to which other time attribute(s) are calculated
        /// </summary>
        public VerticalLine lTBase;
        public VerticalLine lTStart;
        public VerticalLine lTPeak;
        public VerticalLine lTEnd;
        /// <summary>
        /// The rebase line shares visibility and dragging with lTBase rather than with the anchor
        /// lines.
        /// </summary>
        public VerticalLine lTFin, lTReBase;

        /// <summary>
        /// Span over T1..T2 in plot coordinates. The TStart setter raises its left edge and the
        /// TPeak setter lowers its right edge.
        /// </summary>
        HorizontalSpan t1t2; // 結合
        /// <summary>
        /// Span over T3..T4. The TPeak setter raises its left edge and the TEnd setter lowers its
        /// right edge.
        /// </summary>
        HorizontalSpan t3t4;  // 解離

        /// <summary>
        /// Used to continuously differentiate y-position when a new instance is created in a short time
        /// </summary>
        static volatile int brackYCounter = 0;

        private Action refreshFuncs;
        /// <summary>
        /// Collects the unsubscribe actions that Hook adds. Unhook runs them all and then clears
        /// the delegate.
        /// </summary>
        private Action UnhookAct;

        /// <summary>
        /// Alias of <see cref="TBase"/>.
        /// </summary>
        public int T0
        {
            get { return TBase; }
            set { TBase = value; }
        }
        public int TBase
        {
            get { return referencePhase.TBase; }
            set
            {
                // The new base is stored first, because ApplyUpdatedBaseTime reads TBase back
                // through the getter to shift every line and span.
                referencePhase.TBase = value;
                lTBase.X = value;
                ApplyUpdatedBaseTime();
                ApplyDragingRanges();
            }
        }
        /// <summary>
        /// Gets or sets the start time of the phase.
        /// </summary>
        public int TStart
        {
            get { return referencePhase.TStart; }
            set
            {
                // Writes only to controls that hold a different value, so a write that reaches an
                // already-updated control goes no further.
                foreach (var linked in linkedModels)
                {
                    if (linked.TStart != value)
                    {
                        linked.TStart = value;
                    }
                };
                // The plot coordinate is the relative time plus TBase. For example, TBase 100 and
                // TStart 20 put the line at 120.
                lTStart.X = value + TBase;
                // Keeps the T1–T2 span from starting before the start line. With the line at 120
                // and the span's left edge at 110, the edge moves to 120. Only the plot edge
                // moves; T1 itself keeps its value.
                if (t1t2.Left < value + TBase)
                {
                    t1t2.Left = value + TBase;
                }
            }
        }
        /// <summary>
        /// Gets or sets the first measurement point time (T1).
        /// </summary>
        public int T1
        {
            get { return referencePhase.T1; }
            set
            {
                // An equal value returns at once, so repeated writes arriving from linked controls
                // stop here.
                if (value == T1) {
                    return;
                }
                foreach (var linked in linkedModels)
                {
                    if (linked.T1 != value)
                    {
                        linked.T1 = value;
                    }
                };
                // Both edges are read back from referencePhase, which the loop above has already
                // updated because it is one of the linked models.
                t1t2.X1 = T1 + TBase;
                t1t2.X2 = T2 + TBase;
                // Pulls the start line back so it never lies to the right of T1 on the plot.
                if (lTStart.X > value + TBase)
                {
                    lTStart.X = value + TBase;
                }
            }
        }
        /// <summary>
        /// Gets or sets the second measurement point time (T2).
        /// </summary>
        public int T2
        {
            get { return referencePhase.T2; }
            set
            {
                if (value == T2) {
                    return;
                }
                foreach (var linked in linkedModels)
                {
                    if (linked.T2 != value)
                    {
                        linked.T2 = value;
                    }
                };
                t1t2.X1 = T1 + TBase;
                t1t2.X2 = T2 + TBase;
                // Pushes the peak line right so it never lies to the left of T2.
                if (lTPeak.X < value + TBase)
                {
                    lTPeak.X = value + TBase;
                }
            }
        }
        /// <summary>
        /// Gets or sets the peak time.
        /// </summary>
        public int TPeak
        {
            get { return referencePhase.TPeak; }
            set
            {
                foreach (var linked in linkedModels)
                {
                    if (linked.TPeak != value)
                    {
                        linked.TPeak = value;
                    }
                };
                lTPeak.X = value + TBase;
                // The peak separates the two spans: the T1–T2 span is cut to end at the peak, and
                // the T3–T4 span is moved to begin at it.
                if (t1t2.Right > value + TBase)
                {
                    t1t2.Right = value + TBase;
                }
                if (t3t4.Left < value + TBase)
                {
                    t3t4.Left = value + TBase;
                }
            }
        }
        /// <summary>
        /// Gets or sets the third measurement point time (T3).
        /// </summary>
        public int T3
        {
            get { return referencePhase.T3; }
            set
            {
                if (value == T3) {
                    return;
                }
                foreach (var linked in linkedModels)
                {
                    if (linked.T3 != value)
                    {
                        linked.T3 = value;
                    }
                };
                t3t4.X1 = T3 + TBase;
                t3t4.X2 = T4 + TBase;
                // Pulls the peak line back so it never lies to the right of T3.
                if (lTPeak.X > value + TBase)
                {
                    lTPeak.X = value + TBase;
                }
            }
        }
        /// <summary>
        /// Gets or sets the fourth measurement point time (T4).
        /// </summary>
        public int T4
        {
            get { return referencePhase.T4; }
            set
            {
                if (value == T4) {
                    return;
                }
                foreach (var linked in linkedModels)
                {
                    if (linked.T4 != value)
                    {
                        linked.T4 = value;
                    }
                };
                t3t4.X1 = T3 + TBase;
                t3t4.X2 = T4 + TBase;
                // Pushes the end line right so it never lies to the left of T4.
                if (lTEnd.X < value + TBase)
                {
                    lTEnd.X = value + TBase;
                }
            }
        }
        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        public int TEnd
        {
            get { return referencePhase.TEnd; }
            set
            {
                foreach (var linked in linkedModels)
                {
                    if (linked.TEnd != value)
                    {
                        linked.TEnd = value;
                    }
                };
                lTEnd.X = value + TBase;
                // End is kept between its neighbours: the T3–T4 span may not reach past it, and
                // the fin line may not lie before it.
                if (t3t4.Right > value + TBase)
                {
                    t3t4.Right = value + TBase;
                }
                if (lTFin.X < value + TBase)
                {
                    lTFin.X = value + TBase;
                }
            }
        }
        /// <summary>
        /// Gets or sets the final time.
        /// </summary>
        public int TFin
        {
            get { return referencePhase.TFin; }
            set
            {
                foreach (var linked in linkedModels)
                {
                    if (linked.TFin != value)
                    {
                        linked.TFin = value;
                    }
                };
                lTFin.X = value + TBase;

                // Fin sits between end and rebase: the end line is pulled left and the rebase line
                // pushed right as needed.
                if (lTEnd.X > value + TBase)
                {
                    lTEnd.X = value + TBase;
                }
                if (lTReBase.X < value + TBase)
                {
                    lTReBase.X = value + TBase;
                }
            }
        }
        /// <summary>
        /// Gets or sets the rebasing time for regeneration phases.
        /// </summary>
        public int TReBase
        {
            get { return referencePhase.TReBase; }
            set
            {
                foreach (var linked in linkedModels)
                {
                    if (linked.TReBase != value)
                    {
                        linked.TReBase = value;
                    }
                };
                lTReBase.X = value + TBase;
                // Pulls the fin line back so it stays at or before the rebase line.
                if (lTFin.X > value + TBase)
                {
                    lTFin.X = value + TBase;
                }
            }
        }
        /// <summary>
        /// These lines are shown only in WrapMode and can be dragged only through
        /// BaseDraggingEnabled.
        /// </summary>
        IEnumerable<VerticalLine> LineBaseAndRebase
        {
            get
            {
                yield return lTBase;
                yield return lTReBase;
            }
        }
        /// <summary>
        /// These anchor lines are switched together by AnchorDraggingEnabled and hidden in
        /// WrapMode, although start and fin are shown again there.
        /// </summary>
        IEnumerable<VerticalLine> LineWithIn
        {
            get
            {
                yield return lTStart;
                yield return lTPeak;
                yield return lTEnd;
                yield return lTFin;
            }
        }
        IEnumerable<HorizontalSpan> FittingWraps
        {
            get
            {
                yield return t1t2;
                yield return t3t4;
            }
        }
        /// <summary>
        /// Yields all anchor lines and then both spans, so their visibility can be set in one pass.
        /// </summary>
        IEnumerable<IPlottable> GraphicWithIn
        {
            get
            {
                foreach (var plot in LineWithIn)
                {
                    yield return plot;
                }
                foreach (var plot in FittingWraps)
                {
                    yield return plot;
                }
            }
        }
        /// <summary>
        /// Gets or sets a value whether the wrapping attribute controls are visible.
        /// </summary>
        public bool WrapMode
        {
            get
            {
                // Read from lTBase alone, because the setter gives base and rebase the same
                // visibility.
                return lTBase.IsVisible;
            }
            set
            {
                foreach (var plot in LineBaseAndRebase)
                {
                    plot.IsVisible = value;
                }
                // 他のグラフィックスとアンカーは必ず逆の表示モードになるように調整
                foreach (var plot in GraphicWithIn)
                {
                    plot.IsVisible = !value;
                }
                // TStart , TFinだけはグラフィックスをそのまま指定前後の時間処理開始点、終了点としても利用
                lTStart.IsVisible = value;
                lTFin.IsVisible = value;
            }
        }
        /// <summary>
        /// Gets or sets whether fitting wrap controls are draggable.
        /// </summary>
        public bool FittingWrapDraggingEnabled
        {
            get
            {
                // Both spans always get the same flag from the setter, so t1t2 stands for both.
                return t1t2.IsDraggable;
            }
            set
            {
                foreach (var plot in FittingWraps)
                {
                    plot.IsDraggable = value;
                }
            }
        }
        /// <summary>
        /// Gets or sets whether anchor controls are draggable.
        /// </summary>
        public bool AnchorDraggingEnabled
        {
            get
            {
                return lTStart.IsDraggable;
            }
            set
            {
                // lTStart and lTFin are included here, and BaseDraggingEnabled also writes their
                // flag, so whichever setter ran last decides whether they can be dragged.
                foreach (var plot in LineWithIn)
                {
                    plot.IsDraggable = value;
                }
            }
        }
        /// <summary>
        /// Gets or sets whether the base time control is draggable.
        /// </summary>
        public bool BaseDraggingEnabled
        {
            get
            {
                return lTBase.IsDraggable;
            }
            set
            {
                foreach (var plot in LineBaseAndRebase)
                {
                    plot.IsDraggable = value;
                }
                // Only enabling writes start and fin. Disabling base dragging leaves their flag as
                // AnchorDraggingEnabled last set it.
                if (value)
                {
                    // ベースの直前後のアンカーは他のアンカーとは固定ポイントが異なるため、
                    // TBaseの拘束モードのドラッグ可能フラグと連動
                    lTStart.IsDraggable = value;
                    lTFin.IsDraggable = value;
                }
            }
        }
        /// <summary>
        /// Adds copies of this control's lines and spans to another plot.
        /// </summary>
        /// <param name="canvas">The ScottPlot plot.</param>
        public void LinkPlot(Plot canvas, Action additionalRefreshes = null)
        {
            // Adds new plottables placed at this control's current positions. They are separate
            // objects, so later edits here do not move them.
            canvas.Add.VerticalLine(lTStart.X, 1, Color.FromColor(System.Drawing.Color.Black), LinePattern.Dashed);
            canvas.Add.VerticalLine(lTPeak.X, 1, Color.FromColor(System.Drawing.Color.Black), LinePattern.Dashed);
            canvas.Add.VerticalLine(lTEnd.X, 1, Color.FromColor(System.Drawing.Color.Black), LinePattern.Dashed);
            canvas.Add.VerticalLine(lTFin.X, 1, Color.FromColor(System.Drawing.Color.Blue), LinePattern.Dotted);
            canvas.Add.HorizontalSpan(t1t2.X1, t1t2.X2, Color.FromColor(System.Drawing.Color.FromArgb(16, System.Drawing.Color.Yellow)));
            canvas.Add.HorizontalSpan(t3t4.X1, t3t4.X2, Color.FromColor(System.Drawing.Color.FromArgb(16, System.Drawing.Color.Blue)));
            refreshFuncs += additionalRefreshes;
        }
        /// <summary>
        /// Initializes a new instance of SampleFlowPhasePlotControl.
        /// </summary>
        /// <param name="canvas">The ScottPlot plot host.</param>
        /// <param name="refPhase">The source data model representing the flow phase.</param>
        /// <param name="timeClipMode">When false, plot elements are shifted by the base time right away.</param>
        /// <param name="showFittingStages">Controls the display visibility of the fit range spans.</param>
        /// <param name="bracketY">Vertical coordinate for bracket placement; derived from an instance counter when omitted.</param>
        public SampleFlowPhasePlotControl(Plot canvas, SampleFlowPhase refPhase, bool timeClipMode = true, bool showFittingStages = true, double? bracketY = null, bool dashLinesXLabel = false)
        {
            this.referencePhase = refPhase;
            // Rectify runs on the phase before any of its times are read to place the lines.
            this.referencePhase.Rectify();

            // When no value is given, successive instances alternate between -0.3 and -0.2. The
            // counter modulo 2 gives 1 or 0, and times 0.1 that is subtracted from -0.2.
            // Interlocked keeps the count consistent across threads.
            bracketY ??= -0.2 - (Interlocked.Increment(ref brackYCounter) % 2 * 0.1);
            // Lines are first placed at the raw relative times. ApplyUpdatedBaseTime shifts them
            // by TBase only when timeClipMode is false.
            lTBase = canvas.Add.VerticalLine(refPhase.TBase, 1, Color.FromColor(System.Drawing.Color.Black));
            lTReBase = canvas.Add.VerticalLine(refPhase.TReBase, 1, Color.FromColor(System.Drawing.Color.Blue), LinePattern.DenselyDashed);
            lTStart = canvas.Add.VerticalLine(refPhase.TStart, 1, Color.FromColor(System.Drawing.Color.Black), LinePattern.Dashed);
            lTPeak = canvas.Add.VerticalLine(refPhase.TPeak, 1, Color.FromColor(System.Drawing.Color.Black), LinePattern.Dashed);
            lTEnd = canvas.Add.VerticalLine(refPhase.TEnd, 1, Color.FromColor(System.Drawing.Color.Black), LinePattern.Dashed);
            lTFin = canvas.Add.VerticalLine(refPhase.TFin, 1, Color.FromColor(System.Drawing.Color.Blue), LinePattern.Dotted);
            t1t2 = canvas.Add.HorizontalSpan(refPhase.T1, refPhase.T2);
            t3t4 = canvas.Add.HorizontalSpan(refPhase.T3, refPhase.T4);
            // 他のインスタンスと共有するため、 引数説明の外側境界となるベースラインと再ベースラインは通常時は非表示にしておく
            foreach (var plot in LineBaseAndRebase)
            {
                plot.IsVisible = false;
            }
            // t1t2, t3t4は 非選択時のデフォルト 背景色： 結合(t1t2)が黄、解離(t3t4)が青
            t1t2.FillColor = Color.FromColor(System.Drawing.Color.FromArgb(16, System.Drawing.Color.Yellow));
            t3t4.FillColor = Color.FromColor(System.Drawing.Color.FromArgb(16, System.Drawing.Color.Blue));
            foreach (var plot in FittingWraps)
            {
                plot.IsVisible = showFittingStages;
                plot.LineColor = Color.FromColor(System.Drawing.Color.LightGray);
                plot.LineWidth = 1;
                plot.LinePattern = LinePattern.Solid;
            }
            // リンクリストの初期化
            linkedModels = new HashSet<IFlowPhaseTimeControl>();
            // The reference phase is linked first, so every setter's propagation loop writes
            // through to it.
            linkedModels.Add(refPhase);
            DragLoadLambdas();
            ApplyDragingRanges();
            // In time-clip mode the items stay at relative positions. Otherwise they move to
            // absolute ones; for example, T1 = 5 with TBase = 100 puts the span edge at 105.
            if (!timeClipMode)
            {
                ApplyUpdatedBaseTime();
            }
        }
        /// <summary>
        /// Subscribes a handler to the phase and records the matching unsubscribe in UnhookAct, so
        /// Unhook can detach it later.
        /// </summary>
        private void Hook(SampleFlowPhase phase)
        {
            PropertyChangedEventHandler hooker = new PropertyChangedEventHandler((s, e) => { });
            phase.PropertyChanged += hooker;
            UnhookAct += () => phase.PropertyChanged -= hooker;
        }
        /// <summary>
        /// unhook rules
        /// </summary>
        private void Unhook()
        {
            UnhookAct();
            UnhookAct = null;
        }
        /// <summary>
        /// Recomputes every plot position as relative time plus TBase. lTBase itself is not moved
        /// here.
        /// </summary>
        void ApplyUpdatedBaseTime()
        {
            lTStart.X = TStart + TBase;
            lTPeak.X = TPeak + TBase;
            lTEnd.X = TEnd + TBase;
            lTFin.X = TFin + TBase;
            lTReBase.X = TReBase + TBase;
            t1t2.X1 = T1 + TBase;
            t1t2.X2 = T2 + TBase;
            t3t4.X1 = T3 + TBase;
            t3t4.X2 = T4 + TBase;
        }
        void DragLoadLambdas()
        {
        }
        void ApplyDragingRanges()
        {
        }

        /// <summary>
        /// Registers a controller instance to be synchronized with this flow phase model.
        /// </summary>
        public void LinkModelPhase(IFlowPhaseTimeControl modelPhase)
        {
            // Self-links are refused, so a setter never writes back into its own control.
            if (modelPhase != this)
            {
                this.linkedModels.Add(modelPhase);
            }
        }

    }
}
