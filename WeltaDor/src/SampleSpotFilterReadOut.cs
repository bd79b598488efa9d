/*
 * Turns a spot's three response curves (raw, satellite-subtracted and satellite) into readouts,
 * screens the spot by signal strength and regeneration, and averages many spots. The constructor
 * computes all three CurveReadout objects from one SampleFlowPhase and sets a first pass mark.
 * ApplyFilter later recomputes SNR, the pass flag and Comment against the phase's negative-control
 * statistics. The unqualified readouts all come from the subtracted curve, so filtering judges the
 * satellite-corrected signal. MeanStandardDeviation builds two readout objects from a set of
 * spots, one holding means and one holding standard deviations.
 */
using MathNet.Numerics.Statistics;
using System.Linq;
using WeltaDor.CodeGenerators;
using WeltaDor.DataStructures;

namespace WeltaDor
{
    /// <summary>
    /// Strucutre specifying Filter Criteria's result calculation and results.
    /// </summary>
    [AutoStatistics]

    public class SampleSpotFilterReadOut
    {
        #region Subclass Safekeeper
        /// <summary>
        /// These readouts are recomputed from the curve objects on every access and are skipped by
        /// XML serialization. Only the curves, SNR, Comment and the two filter flags are stored.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public double BaselineReadOut => Subtracted.BaselineValue;
        [System.Xml.Serialization.XmlIgnore]
        public double AssosiationReadOut => Subtracted.PeakValue;
        [System.Xml.Serialization.XmlIgnore]
        public double DissosiationReadOut => Subtracted.DissosiationEndValue;
        [System.Xml.Serialization.XmlIgnore]
        public double DissosiationRatio => Subtracted.DissosiationRatio;
        [System.Xml.Serialization.XmlIgnore]
        public double RegenerationReadOut => Subtracted.AfterRegenValue;
        [System.Xml.Serialization.XmlIgnore]
        public double RegenerationRatio => Subtracted.RegenerationRatio;


        /// <summary>
        /// These are the same readouts taken from the raw curve, before satellite subtraction.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public double BaselineOriginalReadOut => Original.BaselineValue;
        [System.Xml.Serialization.XmlIgnore]
        public double AssosiationOriginalReadOut => Original.PeakValue;
        [System.Xml.Serialization.XmlIgnore]
        public double DissosiationOriginalReadOut => Original.DissosiationEndValue;
        [System.Xml.Serialization.XmlIgnore]
        public double DissosiationOriginalRatio => Original.DissosiationRatio;
        [System.Xml.Serialization.XmlIgnore]
        public double RegenerationOriginalReadOut => Original.AfterRegenValue;
        [System.Xml.Serialization.XmlIgnore]
        public double RegenerationOriginalRatio => Original.RegenerationRatio;

        /// <summary>
        /// These are the same readouts taken from the curve at the satellite location alone.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public double BaselineSatelliteReadOut => Satellite.BaselineValue;
        [System.Xml.Serialization.XmlIgnore]
        public double AssosiationSatelliteReadOut => Satellite.PeakValue;
        [System.Xml.Serialization.XmlIgnore]
        public double DissosiationSatelliteReadOut => Satellite.DissosiationEndValue;
        [System.Xml.Serialization.XmlIgnore]
        public double DissosiationSatelliteRatio => Satellite.DissosiationRatio;
        [System.Xml.Serialization.XmlIgnore]
        public double RegenerationSatelliteReadOut => Satellite.AfterRegenValue;
        [System.Xml.Serialization.XmlIgnore]
        public double RegenerationSatelliteRatio => Satellite.RegenerationRatio;

        #endregion

        /// <summary>
        /// original f1p-f0p curve
        /// </summary>
        public CurveReadout Original { get; set; } = new CurveReadout();

        /// <summary>
        /// (original - satelite) f1p - f0p curve
        /// </summary>
        public CurveReadout Subtracted { get; set; } = new CurveReadout();

        /// <summary>
        /// point at satelite location, f1p - f0p curve
        /// </summary>
        public CurveReadout Satellite { get; set; } = new CurveReadout();


        /// <summary>
        /// SNR stays NaN until ApplyFilter runs, and NaN values are left out when spots are
        /// averaged.
        /// </summary>
        public double SNR { get; set; } = double.NaN;


        public string Comment { get; set; } = "";

        /// <summary>
        /// Construct a Calculate Result given the union curves
        /// </summary>
        /// <param name="curves">first item is original, 2nd is satellite normalized and subtracted curve  3 is satellite</param>
        public SampleSpotFilterReadOut((double[] OriginalRaw, double[] OriginalSubtracted, double[] Satellite) curves, SampleFlowPhase timeSetup)
        {
            // All three curves are read out against the same phase timing.
            Original = CurveReadout.Generate(curves.OriginalRaw, timeSetup, true);
            Subtracted = CurveReadout.Generate(curves.OriginalSubtracted, timeSetup, true);
            Satellite = CurveReadout.Generate(curves.Satellite, timeSetup, true);
            // This preliminary pass mark uses signal alone: a peak strictly above LowCut passes,
            // with no regeneration check, and Comment and SNR stay unset.
            if (AssosiationReadOut > timeSetup.LowCut)
            {
                IsFilterPassed = true;
            }
        }

        /// <summary>
        /// A default Mean/Stdev setup
        /// </summary>
        private SampleSpotFilterReadOut()
        {
            // The dummy instance and the object initializers in MeanStandardDeviation use this
            // constructor; the initializers replace these empty curves at once.
            Original = new CurveReadout();
            Subtracted = new CurveReadout();
            Satellite = new CurveReadout();
        }

        /// <summary>
        /// A dummy structure
        /// </summary>
        public static SampleSpotFilterReadOut dummy { get; private set; } = new SampleSpotFilterReadOut();


        /// <summary>
        /// SNR, the pass flag and Comment are rebuilt from scratch, so this can be called again
        /// with another phase or threshold. A low peak is reported as LowSignal even when
        /// regeneration is also poor, and BadRegen is tested only when the peak is high enough.
        /// Passing NaN as maxRegenResidual turns the regeneration check off, and a NaN
        /// RegenerationRatio fails the greater-than test and so passes.
        /// </summary>
        public bool ApplyFilter(SampleFlowPhase phase, float maxRegenResidual)
        {
            FilteredPerformedOnce = true;
            // SNR is the signal above the negative controls in units of their spread: a peak of
            // 10, mean of 2 and stdev of 4 give 2. A zero stdev yields an infinite or NaN value
            // through floating-point division.
            SNR = (AssosiationReadOut - phase.NegativeMean) / phase.NegativeStdev;
            IsFilterPassed = false;
            Comment = string.Empty;
            if (AssosiationReadOut < phase.LowCut)
            {
                Comment += "LowSignal";
            }
            else if (!float.IsNaN(maxRegenResidual) && RegenerationRatio > maxRegenResidual)
            {
                Comment += "BadRegen";
            }
            else
            {
                IsFilterPassed = true;
            }
            return IsFilterPassed;
        }

        /// <summary>
        /// Record whether current Filter has been performed one time.
        /// </summary>
        public bool FilteredPerformedOnce { get; set; } = false;

        /// <summary>
        /// Record whether current result passed current filter.
        /// </summary>
        public bool IsFilterPassed { get; set; } = false;

        /// <summary>
        /// Each curve set is averaged field by field through AutoStatistics, and samples is
        /// enumerated four times, so a lazy sequence reruns its query each time. The SNR statistics
        /// use only spots whose SNR is not NaN, which are the spots that have been through
        /// ApplyFilter.
        /// </summary>
        public static (SampleSpotFilterReadOut Mean, SampleSpotFilterReadOut Stdev) MeanStandardDeviation(System.Collections.Generic.IEnumerable<SampleSpotFilterReadOut> samples)
        {
            var (meanOriginal, stdevOriginal) = AutoStatistics.MeanStandardDeviation(samples.Select(s => s.Original));
            var (meanSubtracted, stdevSubtracted) = AutoStatistics.MeanStandardDeviation(samples.Select(s => s.Subtracted));
            var (meanSatellite, stdevSatellite) = AutoStatistics.MeanStandardDeviation(samples.Select(s => s.Satellite));

            var (meanSNR, stdSNR) = samples.Select(s => s.SNR).Where(s => !double.IsNaN(s)).MeanStandardDeviation();

            return (new SampleSpotFilterReadOut
            {
                Original = meanOriginal,
                Subtracted = meanSubtracted,
                Satellite = meanSatellite,
                SNR = meanSNR
            }, new SampleSpotFilterReadOut
            {
                Original = stdevOriginal,
                Subtracted = stdevSubtracted,
                Satellite = stdevSatellite,
                SNR = stdSNR
            });
        }

    }
}
