/*
 * Kinetic fit results of one group of flow phases (usually one analyte's concentration series),
 * one result per spot, indexed [row][col] like the spot grid; a spot without a fit holds null.
 * Key names the group (the name of its first phase), FittingModelName the model used and
 * ScreeningSNR the signal-to-noise limit the screening ran with. An excluded group stays in the
 * experiment but is left out of analysis and reports. Saved with the experiment as XML, so every
 * stored member is a public read-write property.
 */
using System.Collections.Generic;
using System.Linq;

namespace WeltaDor
{
    public class FittingResultGroup
    {
        public string Key { get; set; } = "";

        public string FittingModelName { get; set; } = "";

        public double ScreeningSNR { get; set; } = double.NaN;

        public bool ExcludedFromAnalysis { get; set; }

        public List<SampleFlowPhase> FittingPhases { get; set; } = new List<SampleFlowPhase>();

        /// <summary>
        /// Null until the grid size is known.
        /// </summary>
        public SampleSpotKineticsBase[][] FittingResults { get; set; }

        public FittingResultGroup()
        {
        }

        /// <summary>
        /// An empty result grid of nRow rows of nCol spots.
        /// </summary>
        public FittingResultGroup(int nRow, int nCol)
        {
            FittingResults = new SampleSpotKineticsBase[nRow][];
            for (int r = 0; r < nRow; r++)
            {
                FittingResults[r] = new SampleSpotKineticsBase[nCol];
            }
        }

        /// <summary>
        /// A group for these phases, keyed by the first phase's name, with an empty result grid of
        /// nRow rows of nCol spots. The list itself becomes FittingPhases, so removing a phase from
        /// it changes the group.
        /// </summary>
        public static FittingResultGroup Create(List<SampleFlowPhase> phases, int nRow, int nCol)
        {
            var group = new FittingResultGroup(nRow, nCol);
            group.FittingPhases = phases;
            group.Key = phases.FirstOrDefault()?.Name ?? "";
            return group;
        }
    }
}
