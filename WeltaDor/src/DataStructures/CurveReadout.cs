/*
 * Turns one sensor response curve into readouts measured against the curve's baseline, and
 * combines many readouts into per-field means and standard deviations. Generate slices the curve
 * by the phase offsets and never throws. A readout with every field NaN marks a curve that could
 * not be measured, and MeanStandardDeviation drops NaN fields so such readouts do not skew the
 * statistics.
 */
using WeltaDor.CodeGenerators;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeltaDor.DataStructures
{
	static class Tools
	{
		/// <summary>
		/// The offset counts from the segment's start; bounds are checked only by the ArraySegment
		/// constructor against the whole array, which throws ArgumentException when they are
		/// exceeded.
		/// </summary>
		public static ArraySegment<T> Slice<T>(this ArraySegment<T> seg, int offset, int count)
		{
			return new ArraySegment<T>(seg.Array, seg.Offset + offset, count);
		}
	}
	[AutoStatistics]
	public class CurveReadout
	{
		/// <summary>
		/// With skipRequired, all phase offsets count from phase.T0 and the segment ends at
		/// T0+TReBase; without it, they count from index 0 of the whole curve. Any exception, such
		/// as a slice outside the array, yields an all-NaN readout.
		/// </summary>
		public static CurveReadout Generate(double[] curve, SampleFlowPhase phase, bool skipRequired = true)
		{
			try
			{
				if(skipRequired && phase.T0 + phase.TReBase > curve.Length)
				{
					return new CurveReadout();
				}
				if(phase.TReBase <= 0 || phase.TStart <= 0)
				{
					return new CurveReadout();
				}
				var curveSegment = skipRequired?new ArraySegment<double>(curve, phase.T0, phase.TReBase)
					:new ArraySegment<double>(curve);
				var baselineSegment = curveSegment.Slice(0, phase.TStart);
				var (baselineAverage, baselineStdDev) =
					MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(baselineSegment);
				// Pearson correlation of the baseline with its sample index, so a value near 1 or
				// -1 means the baseline drifts steadily.
				var baselineSpearman = MathNet.Numerics.Statistics.Correlation.Pearson(baselineSegment,
					Enumerable.Range(0,baselineSegment.Count).Select(s=>(double)s));
				// The peak uses the mean over [T2, TPeak), dissociation the mean over [T4, TEnd)
				// and regeneration the mean over [TFin, TReBase), each minus the baseline mean.
				var peakValue = MathNet.Numerics.Statistics.Statistics.Mean(curveSegment.Slice(phase.T2, phase.TPeak - phase.T2))
					- baselineAverage;
				var dissosiationEndValue = MathNet.Numerics.Statistics.Statistics.Mean(curveSegment.Slice(phase.T4, phase.TEnd - phase.T4))
					- baselineAverage;
				var afterRegenValue = MathNet.Numerics.Statistics.Statistics.Mean(curveSegment.Slice(phase.TFin, phase.TReBase - phase.TFin))
					- baselineAverage;
				// Ratios are NaN when the peak does not exceed the baseline noise, negative peaks
				// included. Example: baseline deviation 0.5, peak 10 and dissociation end 7 give
				// DissosiationRatio 0.7.
				return new CurveReadout
				{
					BaselineValue = baselineAverage,
					BaselineStandarDeviation = baselineStdDev,
					BaselineSpearman = baselineSpearman,
					PeakValue = peakValue,
					DissosiationEndValue = dissosiationEndValue,
					AfterRegenValue = afterRegenValue,
					DissosiationRatio = peakValue < baselineStdDev ? double.NaN : (dissosiationEndValue / peakValue),
					RegenerationRatio = peakValue < baselineStdDev ? double.NaN : (afterRegenValue / peakValue),
				};
			}
			catch(Exception)
			{
				return new CurveReadout();
			}
		}
		/// <summary>
		/// Every field defaults to NaN, so a readout returned early or from the catch block is
		/// empty.
		/// </summary>
		public double BaselineValue { get; set; } = double.NaN;
		public double BaselineStandarDeviation { get; set; } = double.NaN;
		public double BaselineSpearman { get; set; } = double.NaN;
		public double PeakValue { get; set; } = double.NaN;
		public double DissosiationEndValue { get; set; } = double.NaN;
		public double AfterRegenValue { get; set; } = double.NaN;
		public double DissosiationRatio { get; set; } = double.NaN;
		public double RegenerationRatio { get; set; } = double.NaN;



		/// <summary>
		/// Each field is averaged only over samples where it is not NaN, so fields can rest on
		/// different sample counts. samples is enumerated once per field and must be re-enumerable.
		/// </summary>
		public static (CurveReadout average, CurveReadout stdDeviation) MeanStandardDeviation(IEnumerable<CurveReadout> samples)
		{
			var baselineValue = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(
				samples.Select(s=>s.BaselineValue).Where(s=>!double.IsNaN(s))
				);
			var baselineStandarDeviation = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(
				samples.Select(s => s.BaselineStandarDeviation).Where(s => !double.IsNaN(s))
				);
			var baselineSpearman = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(
				samples.Select(s => s.BaselineSpearman).Where(s => !double.IsNaN(s))
				);
			var peakValue = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(
				samples.Select(s => s.PeakValue).Where(s => !double.IsNaN(s))
				);
			var dissosiationEndValue = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(
				samples.Select(s => s.DissosiationEndValue).Where(s => !double.IsNaN(s))
				);
			var afterRegenValue = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(
				samples.Select(s => s.AfterRegenValue).Where(s => !double.IsNaN(s))
				);
			var dissosiationRatio = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(
				samples.Select(s => s.DissosiationRatio).Where(s => !double.IsNaN(s))
				);
			var regenerationRatio = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(
				samples.Select(s => s.RegenerationRatio).Where(s => !double.IsNaN(s))
				);
			var meanData = new CurveReadout
			{
				BaselineValue = baselineValue.Item1,
				BaselineStandarDeviation = baselineStandarDeviation.Item1,
				BaselineSpearman = baselineSpearman.Item1,
				PeakValue = peakValue.Item1,
				DissosiationEndValue = dissosiationEndValue.Item1,
				AfterRegenValue = afterRegenValue.Item1,
				DissosiationRatio = dissosiationRatio.Item1,
				RegenerationRatio = regenerationRatio.Item1,
			};
			var stdDevData = new CurveReadout
			{
				BaselineValue = baselineValue.Item2,
				BaselineStandarDeviation = baselineStandarDeviation.Item2,
				BaselineSpearman = baselineSpearman.Item2,
				PeakValue = peakValue.Item2,
				DissosiationEndValue = dissosiationEndValue.Item2,
				AfterRegenValue = afterRegenValue.Item2,
				DissosiationRatio = dissosiationRatio.Item2,
				RegenerationRatio = regenerationRatio.Item2,
			};
			return (meanData, stdDevData);
		}
	}
}
