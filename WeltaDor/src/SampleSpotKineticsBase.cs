/*
 * Shared result type for spot fits: affinity, maximum response, signal, signal-to-noise,
 * regeneration and fit quality, with NaN marking a value that is not available. KD is not stored
 * but derived from PKD. The static MeanStandardDeviation combines many results into one mean
 * result and one deviation result, skipping NaN values property by property. XmlInclude registers
 * the derived fit types so XmlSerializer can write them through the base type.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;
using ScottPlot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace WeltaDor
{
    [WeltaDor.CodeGenerators.AutoStatistics]
    [XmlInclude(typeof(SampleSpotKinetics))]
    [XmlInclude(typeof(EquilibriumBasedKinetics))]
    public class SampleSpotKineticsBase : ISampleSpotKinetics
    {
        public virtual bool IsFittingSuccessful { get; set; }
        /// <summary>
        /// PKD 9 reads as KD 1e-9, and setting KD 1e-9 stores 9. KD 0 stores positive infinity; a
        /// negative KD stores NaN.
        /// </summary>
        public virtual float KD
        {
            get => (float)Math.Pow(10, -PKD);
            set
            {
                PKD = (float)-Math.Log10(value);
            }
        }
        public virtual float RMax { get; set; } = Single.NaN;
        public virtual float Signal { get; set; } = Single.NaN;
        public virtual float SNR { get; set; } = Single.NaN;
        public virtual float Regeneration { get; set; } = Single.NaN;
        public virtual float PKD { get; set; } = Single.NaN;
        /// <summary>
        /// PKD where it is above 0 (KD below 1 M); 0 for a lower or missing (NaN) PKD.
        /// </summary>
        public float PKdPositive => PKD > 0 ? PKD : 0;
        public double QualityRSq { get; set; } = Double.NaN;
        public double QualityChi { get; set; } = Double.NaN;
        public string Comment { get; set; } = "";

        public virtual string Discription { get; } = "No Fitting Data Avaliable";

        public List<(int xStart, int xEnd, float startLevel, float[] data)> PlottingData { get; set; } = new List<(int xStart, int xEnd, float startLevel, float[] data)>();

        public SampleSpotKineticsBase()
        {
        }

        public virtual IEnumerable<Plot> GetPlots()
        {
            yield break;
        }

        /// <summary>
        /// Shared static instances; fittingInvalid has PKD 0, so its KD reads 1.
        /// </summary>
        public static readonly SampleSpotKineticsBase dummy = new SampleSpotKineticsBase();
        public static readonly SampleSpotKineticsBase fittingInvalid = new SampleSpotKineticsBase { RMax = 0, PKD = 0 };

        /// <summary>
        /// Each statistic uses only that property's non-NaN values, so a result missing SNR still
        /// counts toward RMax. The deviations come from MathNet's sample standard deviation.
        /// samples is enumerated once per property, so a lazy sequence is re-evaluated. The mean
        /// result's KD is 10 to the minus mean PKD: KDs of 1e-8 and 1e-10 average to 1e-9. Only the
        /// seven listed properties are set; IsFittingSuccessful stays false.
        /// </summary>
        public static (SampleSpotKineticsBase mean, SampleSpotKineticsBase stdev) MeanStandardDeviation(IEnumerable<SampleSpotKineticsBase> samples)
        {
            var sampleMeanStdRMax = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(samples.Select(s => s.RMax).Where(s => !Single.IsNaN(s)));
            var sampleMeanStdSignal = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(samples.Select(s => s.Signal).Where(s => !Single.IsNaN(s)));
            var sampleMeanStdSNR = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(samples.Select(s => s.SNR).Where(s => !Single.IsNaN(s)));
            var sampleMeanStdRegeneration = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(samples.Select(s => s.Regeneration).Where(s => !Single.IsNaN(s)));
            var sampleMeanStdPKD = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(samples.Select(s => s.PKD).Where(s => !Single.IsNaN(s)));
            var sampleMeanStdRsq = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(samples.Select(s => s.QualityRSq).Where(s => !Double.IsNaN(s)));
            var sampleMeanStdChi = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(samples.Select(s => s.QualityChi).Where(s => !Double.IsNaN(s)));
            var mean = new SampleSpotKineticsBase
            {
                RMax = (float)sampleMeanStdRMax.Mean,
                Signal = (float)sampleMeanStdSignal.Mean,
                SNR = (float)sampleMeanStdSNR.Mean,
                Regeneration = (float)sampleMeanStdRegeneration.Mean,
                PKD = (float)sampleMeanStdPKD.Mean,
                QualityRSq = sampleMeanStdRsq.Mean,
                QualityChi = sampleMeanStdChi.Mean
            };
            var stdev = new SampleSpotKineticsBase
            {
                RMax = (float)sampleMeanStdRMax.StandardDeviation,
                Signal = (float)sampleMeanStdSignal.StandardDeviation,
                SNR = (float)sampleMeanStdSNR.StandardDeviation,
                Regeneration = (float)sampleMeanStdRegeneration.StandardDeviation,
                PKD = (float)sampleMeanStdPKD.StandardDeviation,
                QualityRSq = sampleMeanStdRsq.StandardDeviation,
                QualityChi = sampleMeanStdChi.StandardDeviation
            };
            return (mean, stdev);
        }
    }
}
