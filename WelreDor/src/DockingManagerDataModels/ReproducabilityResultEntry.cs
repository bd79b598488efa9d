/*
 * Holds one row of a replicate comparison: two experiments, the flow phases chosen from each,
 * their data arrays, and a coefficient and correlation that stay NaN until set. Each display name
 * adds the time span its phases cover.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WeltaDor;
using System.Collections.Generic;
using System.Linq;

namespace WelreDor.DockingManagerDataModels
{
	public partial class ReproducabilityResultEntry : ObservableObject
	{
		internal SPRiExperimentDataModel experiment1;
		internal SPRiExperimentDataModel experiment2;

		private static string GetTextAbbriviation(IEnumerable<SampleFlowPhase> phases)
		{
            // Frames become hours, minutes and seconds at 8 frames per second, so frame 29300
            // gives 1h1'2''.
            string getTimeStr(long frame) => $"{(frame / 28800L)}h{((frame % 28800L) / 480L)}'{(frame % 480L) / 8L}''";
            if (phases.Count() == 0) return string.Empty;
			var start = phases.First();
			var end = phases.Last();
			// The span runs from the first phase's start to the last phase's end, each offset by
			// its own T0. Empty phases give empty parentheses in the name.
			return getTimeStr(start.T0 + start.TStart) + "-" + getTimeStr(end.T0 + end.TEnd);
		}
		public string DisplayName1 => experiment1.DisplayName + " (" + GetTextAbbriviation(phases1) + ")";
		public string DisplayName2 => experiment2.DisplayName + " (" + GetTextAbbriviation(phases2) + ")";

		internal IEnumerable<SampleFlowPhase> phases1;
		internal IEnumerable<SampleFlowPhase> phases2;

		[ObservableProperty]
		private double coefficient = double.NaN;

		[ObservableProperty]
		private double correlation = double.NaN;
        internal double[] exp1Data;
        internal double[] exp2Data;
    }
}
