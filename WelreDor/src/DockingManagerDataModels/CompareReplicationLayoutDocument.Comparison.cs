/*
 * Compares replicate experiments when the command runs. It refreshes the experiments, groups each
 * experiment's sample spots by compound name, and then groups the experiments into samples by
 * display name. For every compound that is a hit in at least one replicate, it builds an entry
 * with hit count, medians and a structure group, and it files the name under the exact set of
 * replicates that called it a hit. Compounds that are hits in every replicate feed pairwise
 * correlation and regression of PKdPositive values. The Venn source is then deduplicated and
 * reduced to the two- or three-set counts in VennDataOri.
 */
using OpenCvSharp;
using WeltaDor;
using WeltaDor.Chemistry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ReproducabilityResultEntry = WelreDor.DockingManagerDataModels.ReproducabilityResultEntry;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Documents;
using AvalonDock.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearRegression;

namespace WelreDor.DockingManagerDataModels
{
    public partial class CompareReplicationLayoutDocument : LayoutDocument
    {
        /// <summary>
        /// The toolkit generates a PerformComparisonCommand property that wraps this method. Each
        /// call clears and rebuilds VenniSource and CompareResults.
        /// </summary>
        [RelayCommand]
        private void PerformComparison()
        {
            // 데이터소스 갱신
            RefreshExperiments();

            // 데이터 정리
            List<SPRiExperimentDataModel> chosen = Experiments.ToList();
            using Querier q = new(CompareParams.SubstructureScheme);
            // Builds one tuple per experiment: the experiment, its current phases, and its spots
            // keyed by name. Spots that share a name, such as repeated spots of one compound, stay
            // together as one sequence of (spot, kinetics) pairs.
            List<(SPRiExperimentDataModel, IEnumerable<SampleFlowPhase>, IDictionary<string, IEnumerable<(SampleSpotDisplayModel, SampleSpotKineticsBase)>>)> goods = chosen
                .SelectMany(x => new (SPRiExperimentDataModel, IEnumerable<SampleFlowPhase>, IDictionary<string, IEnumerable<(SampleSpotDisplayModel, SampleSpotKineticsBase)>>)[]
                {
                    (x, x.SampleFlowPhases, x.GetSampleSpots()
                        .GroupBy(s => s.Name)
                        .ToDictionary(g => g.Key, g => g.Select(s => (s, (SampleSpotKineticsBase)s.Kinetics))))
                })
                .ToList();
            // Every non-null molecule of every spot is added, so a compound spotted several times
            // is added once per spot.
            Library lib = new();
            foreach (var item in chosen)
                foreach (var spot in item.GetSampleSpots())
                    if (spot.Molecule is not null)
                        lib.Add(spot.Molecule);
            LibraryInfo.Compute(lib);
            // Tuples compare component-wise, so an experiment and phase-set pair listed twice
            // becomes one Venn participant.
            var phases = goods
                .Select(x => (x.Item1, x.Item2))
                .Distinct();
            VenniSource.Clear();

            // Each combination becomes a key with an empty name list, and later steps fill these
            // lists.
            foreach (var item in GetCombinations(phases))
            {
                VenniSource.Add(item.ToList(), new List<string>());
            }
            // Experiments with the same DisplayName count as replicates of one sample, and each
            // group yields one ReplicationCompareResult.
            var qq = goods.GroupBy(x => x.Item1.DisplayName).ToList();
            CompareResults.Clear();
            foreach (var way in qq)
            {
                ReplicationCompareResult result = new()
                {
                    SampleName = way.Key
                };
                foreach (var caching in way)
                    result.ComparedFrom.Add(new(caching.Item1, caching.Item2.ToList()));

                // The sorted set removes duplicate names across replicates, so each compound is
                // processed once per sample.
                SortedSet<string> names = new();
                foreach (var name in way.SelectMany(waying => waying.Item3.Keys))
                    names.Add(name);

                // The number of replicates in the sample becomes TotalCount. A compound with
                // HitCount equal to it is positive in every replicate.
                int sampleCount = way.Count();

                foreach (var name in names)
                {
                    int cnt_positive = 0;
                    List<(IEnumerable<(SampleSpotDisplayModel, SampleSpotKineticsBase)>, SPRiExperimentDataModel, IEnumerable<SampleFlowPhase>)> tmp = new();
                    List<(IEnumerable<(SampleSpotDisplayModel, SampleSpotKineticsBase)>, SPRiExperimentDataModel, IEnumerable<SampleFlowPhase>)> vennGrad = new();
                    foreach (var w in way)
                    {
                        if (w.Item3.TryGetValue(name, out var qss) 
                            && qss is not null)
                        {
                            int total_sample = qss.Count();
                            int hit_sample = qss.Count(x => x.Item1.IsGood);
                            // A replicate counts as positive when hits strictly exceed the
                            // truncated pass ratio. For example, 4 spots with GroupPassRatio 0.5
                            // give a threshold of 2, so at least 3 good spots are needed. With a
                            // ratio of 0, a single good spot is enough.
                            if (total_sample != 0 
                                && hit_sample > (int)(total_sample * w.Item1.GroupPassRatio)
                                && hit_sample > 0)
                            {
                                ++cnt_positive;
                                vennGrad.Add(
                                    new(
                                        qss,
                                        w.Item1,
                                        w.Item2)
                                );
                            }
                        }
                    }
                    if (cnt_positive != 0)
                    {
                        // Once any replicate is positive, spots from every replicate that has the
                        // name are gathered, including non-hits. The medians below therefore use
                        // all replicates.
                        foreach (var w in way)
                        {
                            if (w.Item3.TryGetValue(name, out var qss) 
                                && qss is not null)
                                tmp.Add(new(qss, w.Item1, w.Item2));
                        }
                        var ss = tmp
                            .SelectMany(x => x.Item1.Select(z => (
                                spot: z.Item1,
                                kinetics: z.Item2,
                                exp: x.Item2,
                                phase: x.Item3)));

                        // The structure comes from the first spot that carries a molecule, and it
                        // is null when none does.
                        var molecule = ss
                            .Select(x => x.spot.Molecule)
                            .Where(x => x is not null)
                            .FirstOrDefault();

                        var sig = ss
                            .Select(x => x.spot.signal.ToString())
                            .Where(x => x is not null);

                        // The counts compare each signal's string form with the integer codes of
                        // SignalLevels. When nothing matches, c is 0 and the good test fails.
                        // Integer division makes c = 5 need only 2 good signals.
                        int c = sig.Count(x => x == ((int)SignalLevels.Bad).ToString() || x == ((int)SignalLevels.Good).ToString());
                        var isThereGoodSignal = c > 0 && sig.Count(x => x == ((int)SignalLevels.Good).ToString()) >= c / 2;

                        int goodOrLowSignal = 0;
                        int badKinetics = 0;
                        foreach (var level in sig)
                        {
                            if (level.Contains("Bad Regen"))
                            {
                                ++badKinetics;
                                ++goodOrLowSignal;
                            }
                            else if (!level.Contains("Low Signal"))
                            {
                                ++goodOrLowSignal;
                            }
                        }
                        // Integer halving means that 5 counted levels need at least 3 "Bad Regen"
                        // entries.
                        var isThereBadKinetics = badKinetics > (goodOrLowSignal / 2);
                        string structureGroup = "";
                        // The branches run in order of priority. A good-signal result wins over
                        // bad regeneration, and only the remaining compounds are classified by
                        // structure and weight.
                        if (isThereGoodSignal)
                        {
                            structureGroup = "Abnoral Kinetics ";
                        }
                        else if (isThereBadKinetics)
                        {
                            structureGroup = "Bad Regen";
                        }
                        else
                        {
                            if (molecule == null)
                            {
                                structureGroup = "No Structure/Error";
                            }
                            else if (molecule.MolWeight < CompareParams.MinMW || molecule.MolWeight > CompareParams.MaxMW || double.IsNaN(molecule.MolWeight))
                            {
                                structureGroup = "MW Rejected";
                            }
                            else
                            {
                                // A null result from the query falls back to the same "No
                                // Structure/Error" label as a missing molecule.
                                structureGroup = q?.Query(molecule, CompareParams.MacrocycolicThreshold) ?? "No Structure/Error";
                            }
                        }
                        // NaN values are dropped before the median, and a median of exactly 0 is
                        // stored as NaN.
                        float median_pkd = (float)MathNet.Numerics.Statistics.Statistics.Median(ss.Select(x => x.spot.PKd).Where(x => !float.IsNaN(x)));
                        if (median_pkd == 0)
                        {
                            median_pkd = float.NaN;
                        }

                        float median_signal = (float)MathNet.Numerics.Statistics.Statistics.Median(ss.Select(x => x.spot.signal).Where(x => !float.IsNaN(x)));
                        foreach (var kvp in VenniSource)
                        {
                            // The two tests together require set equality. The name joins a key
                            // only when the replicates that called it a hit are exactly that key's
                            // members, so every name lands in at most one region.
                            if (kvp.Key.All(x => vennGrad.Any(v => v.Item2 == x.Item1 && v.Item3 == x.Item2))
                                && vennGrad.All(v => kvp.Key.Any(x => x.Item1 == v.Item2 && x.Item2 == v.Item3)))
                            {
                                kvp.Value.Add(name);
                            }
                        }
                        result.Add(new()
                        {
                            Name = name,
                            Molecule = molecule,
                            HitCount = cnt_positive,
                            TotalCount = sampleCount,
                            SignalMedian = median_signal,
                            PKdMedian = median_pkd,
                            PKonMedian = MathNet.Numerics.Statistics.Statistics.Median(ss.Select(x => x.spot.PKon).Where(x => !double.IsNaN(x))),
                            PKoffMedian = MathNet.Numerics.Statistics.Statistics.Median(ss.Select(x => x.spot.PKoff).Where(x => !double.IsNaN(x))),
                            RMaxMedian = (float)MathNet.Numerics.Statistics.Statistics.Median(ss.Select(x => x.spot.rMax).Where(x => !float.IsNaN(x))),
                            RegenResidual = (float)MathNet.Numerics.Statistics.Statistics.Median(ss.Select(x => x.spot.bulkEffect).Where(x => !float.IsNaN(x))),
                            Results = ss,
                            StructureGroup = structureGroup
                        });
                    }
                }
                // Only compounds that are hits in every replicate of the sample take part in the
                // reproducibility statistics.
                var passedNameList = result.Where(x => x.HitCount == x.TotalCount).Select(x => x.Name).ToList();
                result.ReproducibilityCompareNameList = passedNameList;
                try
                {
                    var lss = way.Select(x =>
                    {
                        List<double> data = new();
                        foreach (var passedName in passedNameList)
                        {
                            // Each replicate contributes the PKdPositive of the first spot with
                            // that name. An empty spot list gives a default tuple whose null
                            // kinetics is skipped.
                            if (x.Item3.TryGetValue(passedName, out var spots) && spots is not null)
                            {
                                var found = spots.FirstOrDefault();
                                if (found.Item2 is not null)
                                    data.Add(found.Item2.PKdPositive);
                            }
                        }
                        return (x, data: data.ToArray());
                    }).ToList();
                    result.Reproducibilities.Clear();
                    // Every unordered pair of replicates gets one entry, so 3 replicates give 3
                    // entries: (0,1), (0,2) and (1,2).
                    for (int i = 0; i < lss.Count; ++i)
                    {
                        for (int j = i + 1; j < lss.Count; ++j)
                        {
                            ReproducabilityResultEntry entry = new();
                            entry.experiment1 = lss[i].Item1.Item1;
                            entry.experiment2 = lss[j].Item1.Item1;
                            entry.phases1 = lss[i].Item1.Item2;
                            entry.phases2 = lss[j].Item1.Item2;
                            entry.exp1Data = lss[i].data;
                            entry.exp2Data = lss[j].data;
                            entry.Correlation = MathNet.Numerics.Statistics.Correlation.Pearson(lss[i].data, lss[j].data);
                            entry.Coefficient = SimpleRegression.FitThroughOrigin(lss[i].data.ToArray(), lss[j].data.ToArray());
                            result.Reproducibilities.Add(entry);
                        }
                    }
                }
                catch(Exception e)
                {

                }
                
                CompareResults.Add(result);
            }
            // The last sample processed becomes the selected result, or null when there were no
            // experiments.
            SelectedCompareResult = CompareResults.LastOrDefault();
            // Names are deduplicated per key after all samples have run, because the same compound
            // name may appear in several samples.
            foreach (var venni in VenniSource.ToList())
                VenniSource[venni.Key] = venni.Value.Distinct().ToList();
            // The participants are the distinct replicates in key order. Each single-member key
            // gives an "only" count, each pair lacking k[i] gives Except i, and the full key gives
            // the centre.
            if (VenniSource.Keys.Max(x => x.Count) == 3)
            {
                var k = VenniSource.Keys.SelectMany(x => x).Distinct().ToList();
                VennDataOri.ZeroStVisibility = Visibility.Visible;
                VennDataOri.Str0 = k[0].Item1.DisplayName;
                VennDataOri.Str1 = k[1].Item1.DisplayName;
                VennDataOri.Str2 = k[2].Item1.DisplayName;
                VennDataOri.Only0 = VenniSource[VenniSource.Keys.Where(x => x.Count == 1 && x.Contains(k[0])).FirstOrDefault()].Count;
                VennDataOri.Only1 = VenniSource[VenniSource.Keys.Where(x => x.Count == 1 && x.Contains(k[1])).FirstOrDefault()].Count;
                VennDataOri.Only2 = VenniSource[VenniSource.Keys.Where(x => x.Count == 1 && x.Contains(k[2])).FirstOrDefault()].Count;
                VennDataOri.Except0 = VenniSource[VenniSource.Keys.Where(x => x.Count == 2 && !x.Contains(k[0])).FirstOrDefault()].Count;
                VennDataOri.Except1 = VenniSource[VenniSource.Keys.Where(x => x.Count == 2 && !x.Contains(k[1])).FirstOrDefault()].Count;
                VennDataOri.Except2 = VenniSource[VenniSource.Keys.Where(x => x.Count == 2 && !x.Contains(k[2])).FirstOrDefault()].Count;
                VennDataOri.VennAllThree = VenniSource[VenniSource.Keys.Where(x => x.Count == 3).FirstOrDefault()].Count;
                VennCount = 3;
            }
            else if (VenniSource.Keys.Max(x => x.Count) == 2)
            {
                var k = VenniSource.Keys.SelectMany(x => x).Distinct().ToList();
                VennDataOri.ZeroStVisibility = Visibility.Hidden;
                VennDataOri.Str0 = "";
                VennDataOri.Str1 = k[0].Item1.DisplayName;
                VennDataOri.Str2 = k[1].Item1.DisplayName;
                VennDataOri.Only0 = 0;
                VennDataOri.Only1 = VenniSource[VenniSource.Keys.Where(x => x.Count == 1 && x.Contains(k[0])).FirstOrDefault()].Count;
                VennDataOri.Only2 = VenniSource[VenniSource.Keys.Where(x => x.Count == 1 && x.Contains(k[1])).FirstOrDefault()].Count;
                VennDataOri.Except0 = VenniSource[VenniSource.Keys.Where(x => x.Count == 2).FirstOrDefault()].Count;
                VennDataOri.Except1 = 0;
                VennDataOri.Except2 = 0;
                VennDataOri.VennAllThree = 0;
                VennCount = 2;
            }
            else
            {
                // Below two participants, every label and count is reset to empty or zero.
                var k = VenniSource.Keys.SelectMany(x => x).Distinct().ToList();
                VennDataOri.ZeroStVisibility = Visibility.Hidden;
                VennDataOri.Str0 = "";
                VennDataOri.Str1 = "";
                VennDataOri.Str2 = "";
                VennDataOri.Only0 = 0;
                VennDataOri.Only1 = 0;
                VennDataOri.Only2 = 0;
                VennDataOri.Except0 = 0;
                VennDataOri.Except1 = 0;
                VennDataOri.Except2 = 0;
                VennDataOri.VennAllThree = 0;
                VennCount = 0;
            }
        }

    }
}
