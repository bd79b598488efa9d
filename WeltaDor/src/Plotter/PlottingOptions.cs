/*
 * Value type collecting the display settings for plotted curves, with defaults set in its
 * parameterless constructor.
 */
using ScottPlot;

namespace WeltaDor.Plotter
{
	public struct PlottingOptions
	{
		/// <summary>
		/// These defaults apply only through new PlottingOptions(); default(PlottingOptions) and
		/// fresh array elements get zeroed fields instead, such as NumberOfCurveLimit 0, a null
		/// LegendPosition and every flag false.
		/// </summary>
		public PlottingOptions()
		{
			this.LegendPosition = Alignment.LowerLeft;
			this.PlottingUnit = UnitMode.dmRIU;
			this.TearCurves = true;
			this.DenoiseCurves = true;
			this.CorrectBaseline = true;
			this.OverlayPhases = true;
			this.ColorInitID = 0;
			this.NumberOfCurveLimit = 32;
			this.TimePointMarkerLevel = PlottingOptions.MarkerLevel.InjectionOnly;
			this.EnableTimelineEditing = false;
			this.ScaleToTEnd = true;
			this.AdditionalData = Alignment.LowerRight;
		}

		public Alignment? LegendPosition { get; set; }

		public UnitMode PlottingUnit { get; set; }

		public bool TearCurves { get; set; }

		public bool DenoiseCurves { get; set; }

		public bool CorrectBaseline { get; set; }

		public bool OverlayPhases { get; set; }

		public int ColorInitID { get; set; }

		public int NumberOfCurveLimit { get; set; }

		public PlottingOptions.MarkerLevel TimePointMarkerLevel { get; set; }

		public bool EnableTimelineEditing { get; set; }

		public bool ScaleToTEnd { get; set; }

		public Alignment? AdditionalData { get; set; }

		public enum MarkerLevel
		{
			None,
			InjectionOnly,
			InjectionAndPeak,
			AllKeyPotins,
			All,
			/// <summary>
			/// No time lines of a single phase; the group-mean plot still marks every phase's
			/// injection with its concentration, as for any level but None.
			/// </summary>
			Multi,
			// Names the plot views use for the levels above.
			none = None,
			injection = InjectionOnly,
			injectionAndPeak = InjectionAndPeak,
			allTimepoints = AllKeyPotins,
			all = All
		}
	}
}
