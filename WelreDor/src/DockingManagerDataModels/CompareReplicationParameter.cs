/*
 * Holds the editable filter settings for comparing replicates: a substructure scheme, whether bad
 * fits are accepted, a macrocycolic threshold, and a molecular weight range with an option to
 * accept NaN.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelreDor.DockingManagerDataModels
{
    public partial class CompareReplicationParameter : ObservableObject
	{
        /// <summary>
        /// The scheme alternates label lines that end in a colon with one pattern per line below
        /// them.
        /// </summary>
        [ObservableProperty]
		private string substructureScheme = "Thiols/Disulfides:\nSS\n[SH]\nPolyphenols:\nc1ccc(O)c(O)c1\nLactams:\nC1CC(=O)N1\nOthers:\nc1ccc(O)c(C(=O)3)c1Cc2c3c(O)ccc2";
		[ObservableProperty]
		private bool acceptBadFitting = true;
		[ObservableProperty]
		private int macrocycolicThreshold = 12;
		[ObservableProperty]
		private double minMW = 200;
		[ObservableProperty]
		private double maxMW = 1000;
		[ObservableProperty]
		private bool acceptMWNaN = true;
    }
}
