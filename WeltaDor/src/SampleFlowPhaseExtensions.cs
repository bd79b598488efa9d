/*
 * Extension methods on SampleFlowPhase. They validate one phase's time points, check that several
 * phases share the same T1-to-T2 span, write the phase list as XML metadata, and shift phase
 * timing once so that neighbouring injections are spaced apart. Time points from TStart onward are
 * read relative to the phase's T0, since absolute times are formed as T0 plus a point.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;

namespace WeltaDor
{
    public static class SampleFlowPhaseExtensions
    {
        /// <summary>
        /// Requires non-negative T0 and TStart, strictly increasing points TStart &lt; T1 &lt; T2
        /// &lt; TPeak &lt; T3 &lt; T4 &lt; TEnd &lt; TFin &lt; TReBase, and an absolute re-base
        /// time T0 + TReBase below maxLength.
        /// </summary>
        public static bool CheckIsValid(this SampleFlowPhase phase, long maxLength = long.MaxValue)
        {
            return
                phase.T0 >= 0
                && phase.TStart >= 0
                && phase.T1 > phase.TStart
                && phase.T2 > phase.T1
                && phase.TPeak > phase.T2
                && phase.T3 > phase.TPeak
                && phase.T4 > phase.T3
                && phase.TEnd > phase.T4
                && phase.TFin > phase.TEnd
                && phase.TReBase > phase.TFin
                && phase.TReBase + phase.T0 < maxLength;
        }

        /// <summary>
        /// The largest pairwise difference equals the widest T2 - T1 span minus the narrowest.
        /// Spans of 100, 110 and 125 give 25, which passes the default tolerance of 32. An empty or
        /// single-phase set gives 0.
        /// </summary>
        public static bool CheckTimeConsistancy(this IEnumerable<SampleFlowPhase> phases, int tolerance = 32)
        {
            var spans = phases.Select(s => s.T2 - s.T1).ToList();
            var maxDiff = 0;
            foreach (var span in spans)
            {
                foreach (var otherSpan in spans)
                {
                    maxDiff = Math.Max(maxDiff, span - otherSpan);
                }
            }
            return maxDiff < tolerance;
        }

        /// <summary>
        /// Hands WriteMeta a callback that serializes the phases as a List under the name
        /// FlowDefinitions.xml.
        /// </summary>
        public static void WriteFlowphaseMeta(this IIntergratedProcessor processor, IEnumerable<SampleFlowPhase> phases)
        {
            processor.WriteMeta("FlowDefinitions.xml", (st) =>
            {
                var serializer = new XmlSerializer(typeof(List<SampleFlowPhase>));
                serializer.Serialize(st, phases.ToList());
            }, System.IO.Compression.CompressionLevel.Optimal);
        }

        /// <summary>
        /// Runs only once: the flag is read from the first phase in the given order and is set on
        /// all phases at the end. The list elements are modified in place, so they must be objects
        /// shared with the caller, and the changes to T0 and TReBase land on the caller's phases.
        /// </summary>
        public static void AutoAdjustTimePts(this IEnumerable<SampleFlowPhase> phases)
        {
            if (!phases.Any())
            {
                return;
            }
            var phaseList = phases.ToList();
            if (phaseList[0].TimePointsAutoTuned)
            {
                return;
            }
            // Orders the phases by absolute start, T0 + TStart.
            phaseList.Sort((x, y) => (x.T0 + x.TStart) - (y.T0 + y.TStart));
            var ratio = 5;
            // The shift starts at -4/5 of the earliest T0 (integer division), so that phase's T0
            // can drop at most to about a fifth of itself; with T0 = 1000 the shift is -800.
            var additiveNegAdj = phaseList[0].T0 / ratio * -4;
            var additivePosAdj = Int32.MaxValue;

            var ratioMinusOne = ratio - 1;

            for (var i = 1; i < phaseList.Count; i++)
            {
                var lastVolEjectPoint = phaseList[i - 1].T0 + phaseList[i - 1].TFin;
                var nowStart = phaseList[i].T0 + phaseList[i].TStart;
                // This is the point four fifths of the way from this phase's start back to the
                // previous phase's absolute TFin, expressed as a change to this phase's T0.
                // Example: a previous phase with T0 1000 and TFin 600 ends at 1600, and this phase
                // starts at 3100 with T0 3000, giving 1280 + 620 - 3000 = -1100; the larger value,
                // -800, wins.
                var computedRequiredOffset = lastVolEjectPoint / ratio * ratioMinusOne + nowStart / ratio - phaseList[i].T0;
                additiveNegAdj = Math.Max(additiveNegAdj, computedRequiredOffset);
            }

            // One shared shift is applied to every T0, and only when it moves them earlier.
            if (additiveNegAdj < 0)
            {
                for (var i = 0; i < phaseList.Count; i++)
                {
                    phaseList[i].T0Add(additiveNegAdj);
                }
            }

            for (var i = 0; i < phaseList.Count - 1; i++)
            {
                var lastVolEjectPoint = phaseList[i].T0 + phaseList[i].TFin;
                // T0 is read again here, after the shift. The value is how far TReBase can grow
                // before it reaches four fifths of the way from this phase's TFin to the next
                // phase's start. The smallest room over all neighbouring pairs is used.
                var reBaseRoom = (phaseList[i + 1].T0 + phaseList[i + 1].TStart) / ratio * ratioMinusOne + lastVolEjectPoint / ratio - phaseList[i].T0 - phaseList[i].TReBase;
                additivePosAdj = Math.Min(additivePosAdj, reBaseRoom);
            }

            // With a single phase, additivePosAdj stays Int32.MaxValue, but the loop below skips
            // the last phase, so nothing changes.
            if (additivePosAdj > 0)
            {
                for (var i = 0; i < phaseList.Count - 1; i++)
                {
                    phaseList[i].TReBase += additivePosAdj;
                }
            }

            for (var i = 0; i < phaseList.Count; i++)
            {
                phaseList[i].TimePointsAutoTuned = true;
            }
        }
    }
}
