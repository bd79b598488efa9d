/*
 * Writes one spot's fit result as comma-separated lines for a submission package: the model and
 * whether the fit succeeded, a KDDetails block (k_on, k_off, K_D, the dissociation half-life in
 * hours and R_max; rates exist only for a SampleSpotKinetics result and stay empty otherwise),
 * the fit quality, the experiment's flow phases the frame numbers refer to, and the fitted curve
 * segments.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WeltaDor
{
    public static class SampleSpotKineticsExport
    {
        /// <summary>
        /// A k_off of 1e-4 per second gives a half-life of ln 2 / 1e-4 s, about 1.93 hours.
        /// </summary>
        public static void ExportToStream(this SampleSpotKineticsBase kinetics, TextWriter writer, SpriExperiment experiment)
        {
            writer.WriteLine($"model,{kinetics.Discription}");
            writer.WriteLine($"fitting_successful,{kinetics.IsFittingSuccessful}");
            writer.WriteLine("KDDetails");
            writer.WriteLine("k_on,k_off,K_D,half_life,R_max");
            if (kinetics is SampleSpotKinetics rates)
            {
                writer.WriteLine(FormattableString.Invariant($"{rates.KOn1},{rates.KOff1},{rates.KD},{Math.Log(2) / rates.KOff1 / 3600},{rates.RMax}"));
            }
            else
            {
                writer.WriteLine(FormattableString.Invariant($",,{kinetics.KD},,{kinetics.RMax}"));
            }
            writer.WriteLine(FormattableString.Invariant($"chi,{kinetics.QualityChi}"));
            writer.WriteLine(FormattableString.Invariant($"r_squared,{kinetics.QualityRSq}"));
            writer.WriteLine($"comment,{kinetics.Comment}");

            writer.WriteLine("Phases");
            writer.WriteLine("name,concentration,t0,t_start,t_peak,t_end");
            foreach (var phase in experiment.SampleFlowPhases.Where(s => !s.ExcludeFromAnalysis))
            {
                writer.WriteLine(FormattableString.Invariant($"{phase.Name},{phase.ConcentrationAnyType},{phase.T0},{phase.TStart},{phase.TPeak},{phase.TEnd}"));
            }

            // Each segment is one line: its first and end frame, its start level, then the fitted
            // values frame by frame.
            writer.WriteLine("FittedCurves");
            writer.WriteLine("x_start,x_end,start_level,values");
            foreach (var (xStart, xEnd, startLevel, data) in kinetics.PlottingData)
            {
                writer.WriteLine(FormattableString.Invariant($"{xStart},{xEnd},{startLevel},{string.Join(",", data.Select(v => v.ToString(CultureInfo.InvariantCulture)))}"));
            }
        }
    }
}
