using MathNet.Numerics;
using NumSharp;
using ScottPlot;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace WeltaDor
{
    [DataContract]
    public class EquilibriumBasedKinetics : SampleSpotKineticsBase
    {
        /// <summary>
        /// One reciprocal series per entry, labelled with its string; the model equation is placed
        /// at (0, -1).
        /// </summary>
        public static Plot MakePlot(IEnumerable<(EquilibriumBasedKinetics, string)> dataToPlot)
        {
            var plt = new Plot();
            plt.Add.Text("1/[RMax] + 1/[A] * KD/[RMax] = 1/[AB]", 0, -1);
            foreach (var dataAndTitle in dataToPlot)
            {
                plt.Add.SignalXY(dataAndTitle.Item1.InversedConcs, dataAndTitle.Item1.InversedResponses).LegendText = dataAndTitle.Item2;
            }
            return plt;
        }

        public override string Discription => "KD based on Measured Equilibriums";
        public float[] Concs { get; set; }
        public float[] Responses { get; set; }
        public float LinearDrift { get; set; }
        [XmlIgnore]
        public float[] InversedConcs => (1 / new NDArray(Concs)).ToArray<float>();
        [XmlIgnore]
        public float[] InversedResponses => (1 / new NDArray(Responses)).ToArray<float>();

        /// <summary>
        /// Where the fitted line crosses the 1/C axis.
        /// </summary>
        public float XIntersection
        {
            get => -1f / KD;
        }

        public float YIntersection
        {
            get => 1f / RMax;
        }

        /// <summary>
        /// Response is the mean of rawData over frames T0+T1 up to T0+T2-1 minus the mean over T0
        /// up to T0+TStart-1. With T1 100 and T2 200, 100 frames are averaged. TStart of zero, or
        /// T2 equal to T1, divides by zero. Output order follows the phases' enumeration order.
        /// </summary>
        public static EquilibriumBasedKinetics BuildFromRaw(double[] rawData, IReadOnlyCollection<SampleFlowPhase> flowPhases)
        {
            float[] concs = new float[flowPhases.Count];
            float[] responses = new float[flowPhases.Count];
            int i = 0;
            foreach (var flow in flowPhases)
            {
                concs[i] = flow.Concentration;
                double absoluteSignal = 0;
                long len = flow.T0 + flow.T1;
                for (long j = flow.T1; j < flow.T2; j++)
                {
                    absoluteSignal += rawData[len];
                    len++;
                }
                double baselineSum = 0;
                long len2 = flow.T0;
                for (long j = 0; j < flow.TStart; j++)
                {
                    baselineSum += rawData[len2];
                    len2++;
                }
                responses[i] = (float)(absoluteSignal / (flow.T2 - flow.T1) - baselineSum / flow.TStart);
                i++;
            }
            return new EquilibriumBasedKinetics(concs, responses);
        }

        /// <summary>
        /// Parameterless form used by XmlSerializer; RMax and PKD stay NaN.
        /// </summary>
        public EquilibriumBasedKinetics()
        {
            Concs = new float[0];
            Responses = new float[0];
        }


        public EquilibriumBasedKinetics(float[] concs, float[] responses)
        {
            // Slope is the mean of each point's slope to the centroid, not a least-squares slope.
            // Concs 1 and 2 with responses 5 and 6.667 give reciprocal means 0.75 and 0.175, both
            // point slopes 0.1, intercept 0.1, so RMax is 10 and KD is 1. A point whose 1/C equals
            // the mean gives 0/0, so one concentration yields NaN.
            NDArray inversedConc = 1 / new NDArray(concs);
            NDArray inversedResponses = 1 / new NDArray(responses);
            NDArray concMean = inversedConc.mean();
            NDArray responseMean = inversedResponses.mean();
            NDArray slopeArray = (inversedResponses - responseMean) / (inversedConc - concMean);
            NDArray slope = slopeArray.mean();
            NDArray intersection = responseMean - concMean * slope;
            RMax = (float)(1 / intersection);
            // Assigning KD stores PKD through the base class.
            KD = (float)(slope / intersection);
            IsFittingSuccessful = true;
            Concs = concs;
            Responses = responses;
        }

        public override IEnumerable<Plot> GetPlots()
        {

            var plt = new Plot();
            var datax = new double[Concs.Length];
            var datay = new double[Concs.Length];
            for (int i = 0; i < Concs.Length; i++)
            {
                datax[i] = 1f / Concs[i];
                datay[i] = 1f / Responses[i];
            }
            plt.Add.SignalXY(datax, datay);
            // Dotted line from the 1/R intercept (0, 1/RMax) to the 1/C intercept (-1/KD, 0).
            plt.Add.Line(0, 1f / RMax, -1f / KD, 0).LinePattern = LinePattern.Dotted;
            yield return plt;

            var plt2 = new Plot();
            yield return plt2;
        }
    }
}
