/*
 * The fitting helpers that PerformFitting, FitCurves and CurveFittingExport share: the result
 * group an export reads, the per-spot screening grid that decides which spots FitCurves fits, a
 * curve getter that reads each spot's curve once, and the pickers that decide whether a spot is
 * fitted again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WeltaDor;

namespace WelreDor
{
    public partial class SPRiExperimentDataModel
    {
        /// <summary>
        /// The experiment's fit: the first result group not excluded from analysis, or null when
        /// there is none.
        /// </summary>
        public FittingResultGroup ExperimentFittingResults => FittedKinetics.FirstOrDefault(s => !s.ExcludedFromAnalysis);

        /// <summary>
        /// Keyed by whether the user picked the range. For a user-picked range nothing is returned
        /// and the refit is forced; otherwise the spot's earlier fits (groups not excluded from
        /// analysis that already hold a result for it) are returned, and a spot with any is left
        /// as it is.
        /// </summary>
        private Dictionary<bool, Func<SampleSpotDisplayModel, (IEnumerable<FittingResultGroup> fitKineticsGroup, bool forceRefit)>> RefitPickers => new()
        {
            [true] = spot => (Enumerable.Empty<FittingResultGroup>(), true),
            [false] = spot => (FittedKinetics.Where(g => !g.ExcludedFromAnalysis && g.FittingResults?[spot.Row][spot.Col] != null).ToList(), false),
        };

        /// <summary>
        /// Whether each spot, indexed [Row][Col], passes the screening of the group's phases. With
        /// no SNR, one passing phase of a single-phase group or two passing phases pass; otherwise
        /// the best SNR must be above ScreeningSNR and, unless ScreeningRegenResidual is NaN, the
        /// lowest regeneration or dissociation ratio below it.
        /// </summary>
        private bool[][] GetSpFilterResult(FittingResultGroup phaseGp)
        {
            var accessor = GetDataAccessor();
            var result = new bool[accessor.NRow][];
            for (int r = 0; r < result.Length; r++)
            {
                result[r] = new bool[accessor.NCol];
            }
            foreach (var i in GetSampleSpots())
            {
                var readOuts = phaseGp.FittingPhases.Select(s => s.AssosiatedFilterResults[i.Row][i.Col]).ToList();
                var maxSNR = readOuts.Select(s => s.SNR).Max();
                var regenParams = readOuts.Select(s => Math.Min(s.RegenerationRatio, s.DissosiationRatio)).Where(s => !double.IsNaN(s));
                if (double.IsNaN(maxSNR))
                {
                    result[i.Row][i.Col] = (readOuts.Count == 1 && readOuts[0].IsFilterPassed) || readOuts.Count(s => s.IsFilterPassed) >= 2;
                }
                else
                {
                    result[i.Row][i.Col] = maxSNR > ScreeningSNR && (double.IsNaN(ScreeningRegenResidual) || (regenParams.Any() && regenParams.Min() < ScreeningRegenResidual));
                }
            }
            return result;
        }

        /// <summary>
        /// A getter of each spot's subtracted curve: the first call for a spot reads it from the
        /// data accessor and later calls on the same getter return the kept array.
        /// </summary>
        private Func<SampleSpot, double[]> GetCurveCacheInvoker()
        {
            var accessor = GetDataAccessor();
            var cache = new ConcurrentDictionary<SampleSpot, double[]>();
            return spot => cache.GetOrAdd(spot, s => accessor[s].SubtractedReads);
        }
    }
}
