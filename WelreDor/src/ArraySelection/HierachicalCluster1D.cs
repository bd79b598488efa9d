/*
 * Single-linkage hierarchical clustering of items along one axis. The items are sorted by the
 * value the key function gives; cutting the single-linkage tree at a gap of maxGap leaves the runs
 * of sorted values in which no two neighbours are more than maxGap apart, so GetDivisions splits
 * the sorted values at every wider gap and keeps the runs with at least minCount values. Example:
 * x values 10, 12, 11, 100, 103, 300 split into {10, 11, 12}, {100, 103} and {300}; only the first
 * has 3 items, so GetDivisions(35, 3) gives one division, with Mean 11.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreDor.ArraySelection
{
    public class HierachicalCluster1D<T>
    {
        public Cluster RootCluster { get; }

        public HierachicalCluster1D(IEnumerable<T> items, Func<T, float> valueOf)
        {
            RootCluster = new Cluster(items.Select(valueOf).OrderBy(v => v).ToArray());
        }

        public class Cluster
        {
            private readonly float[] sortedValues;

            internal Cluster(float[] sortedValues)
            {
                this.sortedValues = sortedValues;
            }

            /// <summary>
            /// Mean of the values in the cluster.
            /// </summary>
            public float Mean => sortedValues.Average();

            /// <summary>
            /// The clusters, in ascending order of value, reached by splitting this one at every
            /// gap wider than maxGap, keeping those with at least minCount values.
            /// </summary>
            public IEnumerable<Cluster> GetDivisions(float maxGap, int minCount)
            {
                var start = 0;
                for (int i = 1; i <= sortedValues.Length; i++)
                {
                    if (i == sortedValues.Length || sortedValues[i] - sortedValues[i - 1] > maxGap)
                    {
                        if (i - start >= minCount)
                        {
                            yield return new Cluster(sortedValues[start..i]);
                        }
                        start = i;
                    }
                }
            }
        }
    }
}
