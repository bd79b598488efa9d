/*
 * Single-linkage hierarchical clustering of items along one axis. The items are sorted by the
 * value the key function gives, and each cluster is split at the widest gap between neighbouring
 * values, so the tree is the single-linkage dendrogram of the values. GetDivisions walks down from
 * a cluster and stops at every cluster whose widest inner gap is at most maxGap; those clusters
 * with at least minCount items are the divisions. Example: x values 10, 12, 11, 100, 103, 300
 * split into {10, 11, 12}, {100, 103} and {300}; only the first has 3 items, so
 * GetDivisions(35, 3) gives one division, with Mean 11.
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
            var values = items.Select(valueOf).OrderBy(v => v).ToArray();
            RootCluster = new Cluster(values, 0, values.Length);
        }

        public class Cluster
        {
            private readonly float[] sortedValues;
            private readonly int start;
            private readonly int count;
            /// <summary>
            /// Widest gap between neighbouring values inside the cluster; the children lie on
            /// either side of it. Zero for a cluster of one value (or none), which has no children.
            /// </summary>
            private readonly float widestGap;
            private readonly Cluster lower;
            private readonly Cluster upper;

            internal Cluster(float[] sortedValues, int start, int count)
            {
                this.sortedValues = sortedValues;
                this.start = start;
                this.count = count;
                if (count < 2)
                {
                    return;
                }
                var split = start + 1;
                for (int i = start + 1; i < start + count; i++)
                {
                    var gap = sortedValues[i] - sortedValues[i - 1];
                    if (gap > widestGap)
                    {
                        widestGap = gap;
                        split = i;
                    }
                }
                if (widestGap > 0)
                {
                    lower = new Cluster(sortedValues, start, split - start);
                    upper = new Cluster(sortedValues, split, start + count - split);
                }
            }

            /// <summary>
            /// Mean of the values in the cluster.
            /// </summary>
            public float Mean
            {
                get
                {
                    double sum = 0;
                    for (int i = start; i < start + count; i++)
                    {
                        sum += sortedValues[i];
                    }
                    return (float)(sum / count);
                }
            }

            /// <summary>
            /// The clusters, in ascending order of value, reached by splitting this one at every
            /// gap wider than maxGap, keeping those with at least minCount values.
            /// </summary>
            public IEnumerable<Cluster> GetDivisions(float maxGap, int minCount)
            {
                if (widestGap <= maxGap || lower == null)
                {
                    if (count >= minCount)
                    {
                        yield return this;
                    }
                    yield break;
                }
                foreach (var c in lower.GetDivisions(maxGap, minCount))
                {
                    yield return c;
                }
                foreach (var c in upper.GetDivisions(maxGap, minCount))
                {
                    yield return c;
                }
            }
        }
    }
}
