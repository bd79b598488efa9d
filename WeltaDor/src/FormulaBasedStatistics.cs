/*
 * Turns per-spot readouts from each flow phase into summary statistics. ComputeStatistics groups
 * spots by name and collects one readout per spot for every phase that has filter results. It
 * hands each name's values to StatisticAssosiation, which inherits all its computation from the
 * StatisticBase constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NumSharp;

namespace WeltaDor
{
    public static class StatisticsComputation
    {
        /// <summary>
        /// Slot k of each name's array holds the k-th phase that has filter results, not phase k,
        /// because phases without results are skipped without advancing currIdx. With phases [A
        /// without results, B, C], B lands in slot 0, C in slot 1, and slot 2 stays null. Spots
        /// sharing a name pool their values.
        /// </summary>
        public static IDictionary<string, StatisticBase[]> ComputeStatistics(this IReadOnlyCollection<SampleSpot> spots, IReadOnlyList<SampleFlowPhase> phases)
        {
            Dictionary<string, StatisticBase[]> stats = new Dictionary<string, StatisticBase[]>();
            Dictionary<string, List<double>> values = new Dictionary<string, List<double>>();
            foreach (var spot in spots)
            {
                if (!stats.ContainsKey(spot.Name))
                {
                    stats.Add(spot.Name, new StatisticBase[phases.Count]);
                    values.Add(spot.Name, new List<double>());
                }
            }
            int currIdx = 0;
            foreach (var phase in phases)
            {
                switch (phase)
                {
                    case SampleFlowPhase phs when phs.AssosiatedFilterResults != null:
                        foreach (var curr in spots)
                            values[curr.Name].Add(phs.AssosiatedFilterResults[curr.Row][curr.Col].AssosiationReadOut);
                        break;
                    default:
                        continue;
                }
                foreach (var curr in values)
                    stats[curr.Key][currIdx] = new StatisticAssosiation(curr.Value.Select((s) => (float)s).ToArray(), phase.LowCut);
                currIdx++;

                // The lists are emptied so that each phase's statistics see only that phase's
                // readouts.
                foreach (var item in values.Values)
                    item.Clear();
            }
            return stats;
        }
    }


    public class StatisticBase : IStatisticPice
    {
        public virtual String ValueName => "Base";

        public float Mean { get; set; }
        public float StanderDeviation { get; set; }
        public Int32 TotalCount { get; set; } = 0;
        public Int32 AbnormalCount { get; set; } = 0;
        public Int32 PassedCount { get; set; } = 0;

        public StatisticBase()
        {
        }
        /// <summary>
        /// Counts values strictly above threshold as passed and computes the mean and population
        /// standard deviation (dividing by the count). Values outside mean ± 3σ are counted as
        /// abnormal. Example: [1, 2, 3, 4] with threshold 2 gives 2 passed, mean 2.5, σ 1.118 and
        /// no abnormal values.
        /// </summary>
        public StatisticBase(float[] values, float threshold
)
        {
            NDArray arr = new NDArray(values);
            TotalCount = values.Length;
            foreach (var curr in values)
                if (curr > threshold)
                    PassedCount++;
            Mean = (float)arr.mean();
            NDArray deltaMean = arr - Mean;
            NDArray variance = NumSharp.np.square(deltaMean).mean();
            StanderDeviation = (float)NumSharp.np.sqrt(variance);
            var upperBondary = Mean + 3 * StanderDeviation;
            var lowerBondary = Mean - 3 * StanderDeviation;
            foreach (var curr in values)
                if (curr > upperBondary || curr < lowerBondary)
                    AbnormalCount++;
        }
    }

    public class StatisticAssosiation : StatisticBase
    {
        public StatisticAssosiation(float[] values, float threshold
) : base(values, threshold)
        {

        }

        public override String ValueName => "Assosiation";
    }
}
