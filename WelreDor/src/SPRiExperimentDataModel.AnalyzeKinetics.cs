/*
 * Fits the configured kinetic curve model to each chosen spot's response curve, once for every
 * group of included sample flow phases that share a TReBase value. The groups are built on the
 * calling thread. Fitting then runs on a background task that starts one task per spot and group
 * pair. Each task writes its result into the group's per-spot slot and advances a shared progress
 * counter. When all the tasks end, even after failures, the progress object is disposed and the
 * major value mode is switched to "KD".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WeltaDor;
using WeltaDor.DataStructures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelreDor
{
    public partial class SPRiExperimentDataModel : ObservableObject
    {
        /// <summary>
        /// Returns at once, because the work runs on a thread-pool task; callers see results only
        /// through the groups' spot slots in FittedKinetics and the progress reports.
        /// </summary>
        public void AnalyzeKinetics(List<SampleSpotDisplayModel> fittingSpots, bool forceFitting)
        {
            // Excluded phases are dropped before grouping, and groups are ordered by TReBase; a
            // group's Key is the name of its first phase.
            var fittingPhaseGroupTodo = SampleFlowPhases
                .Where(s => !s.ExcludeFromAnalysis)
                .GroupBy(s => s.TReBase)
                .OrderBy(s => s.Key)
                .Select(s => new FittingResultGroup(GetDataAccessor().NRow, GetDataAccessor().NCol)
                {
                    FittingPhases = s.ToList(),
                    Key = s.FirstOrDefault()?.Name ?? "",
                    FittingModelName = CurveFittingModelName,
                    ScreeningSNR = ScreeningSNR
                }).ToList();
            foreach (var gp in fittingPhaseGroupTodo) FittedKinetics.Add(gp);

            CPUBasedProcessor dataAccessor = GetDataAccessor();

            Func<SampleSpot, double[]> getCurve = spot => dataAccessor[spot, true, true, default(UnitMode)].Item2;

            // The total is set inside the task; until then it keeps its starting value of 1.
            var progress = ProgressBarManager.InitProgress(nameof(AnalyzeKinetics));

            Task.Run(() =>
            {
                try
                {
                    List<Task> taskList = new List<Task>();
                    // One progress step is counted per spot and group pair, e.g. 10 spots and 3
                    // groups give 30 steps.
                    progress.TotalValue = fittingSpots.Count * fittingPhaseGroupTodo.Count;

                    foreach (var spot in fittingSpots)
                    {
                        // Declared once per spot and captured by every group task for that spot,
                        // so the curve is loaded on first use rather than once per group.
                        double[] curve = null;
                        foreach (var phaseGp in fittingPhaseGroupTodo)
                        {
                            bool spFilterPassed = false;
                            float possibleMaxKd = phaseGp.FittingPhases.Select(s => s.Concentration).Max() * 10f;

                            var maxAssosiationReadOut = phaseGp.FittingPhases.Select(s => s.AssosiatedFilterResults[spot.Row][spot.Col].AssosiationReadOut).Max();

                            var maxSNR = phaseGp.FittingPhases.Select(s => s.AssosiatedFilterResults[spot.Row][spot.Col].SNR).Max();
                            var regenParams = phaseGp.FittingPhases.Select(s => Math.Min(s.AssosiatedFilterResults[spot.Row][spot.Col].RegenerationRatio, s.AssosiatedFilterResults[spot.Row][spot.Col].DissosiationRatio)).Where(s=> !double.IsNaN(s));

                            if (double.IsNaN(maxSNR))
                            {
                                if (phaseGp.FittingPhases.Count == 1 && phaseGp.FittingPhases[0].AssosiatedFilterResults[spot.Row][spot.Col].IsFilterPassed)
                                    spFilterPassed = true;
                                else if (phaseGp.FittingPhases.Count(s => s.AssosiatedFilterResults[spot.Row][spot.Col].IsFilterPassed) >= 2)
                                    spFilterPassed = true;
                            }
                            else
                            {
                                if (maxSNR > ScreeningSNR)
                                {
                                    if (double.IsNaN(ScreeningRegenResidual) || (regenParams.Any() && regenParams.Min() < ScreeningRegenResidual))
                                        spFilterPassed = true;
                                }
                            }

                            if (!spFilterPassed && !forceFitting && spot.UserMarkRating <= 0)
                            {
                                progress.Invoke(s => s.ProcessedValue++, true);
                                continue;
                            }

                            // Each fit runs as its own task, so fits for different spots and
                            // groups can run at the same time.
                            taskList.Add(Task.Run(() =>
                            {
                                if (curve is null)
                                    curve = getCurve(spot);


                                // The model is found by its name; FitCurve returns a new
                                // result object, so no fitter state is shared between tasks.
                                var fitter = CurveFittingModel;

                                // The model fits the whole group of phases at 8 frames per
                                // second and its result is stored in the spot's slot.
                                phaseGp.FittingResults[spot.Row][spot.Col] = fitter.FitCurve(curve, null, phaseGp.FittingPhases, 1.0 / 8);

                                // The counter is advanced only after a fit has been stored, so a
                                // task that throws does not count toward the total.
                                progress.Invoke(s => s.ProcessedValue++, true);
                            }));
                        }
                    }

                    // Each task is awaited separately and its exception is swallowed, so one
                    // failed fit does not stop the waiting for the other tasks.
                    foreach (var task in taskList)
                    {
                        try
                        {
                            task.Wait();
                        }
                        catch { }
                    }
                    return;
                }
                catch
                {
                    return;
                }
                finally
                {
                    // This runs on success and on failure alike, so the progress object is always
                    // released and the value mode is always set to KD.
                    progress.Dispose();
                    ValueModeMajor = "KD";
                }
            });
        }
    }
}
