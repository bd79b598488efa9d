/*
 * Holds one spot's fitted one-site binding constants, stored as negative base-10 logarithms, and
 * turns them back into model response curves. Both curve methods index a trace by frame and use
 * fps to turn frames into seconds. They share the observed rate kBar = KOn1·C + KOff1 and the
 * plateau KOn1·C·RMax/kBar. ComputeFitQuality compares the inherited PlottingData segments with a
 * raw trace and writes chi and R² back to the inherited quality properties.
 */
using System;
using System.Collections.Generic;

namespace WeltaDor
{
    [System.Runtime.Serialization.DataContract]
    public class SampleSpotKinetics : SampleSpotKineticsBase
    {
        #region UI
        public float KineticTitrationInitialConc { get; set; } = float.NaN;

        public string FlowPhaseName { get; set; } = string.Empty;

        /// <summary>
        /// Anchors the model to refData. The baseline is the mean of the fps samples ending at
        /// T0+TStart, and the start level is the mean of the fps samples ending at T0+T1+fps/2. So
        /// T0+TStart must be at least fps-1, and T2 must not be below T1.
        /// </summary>
        public (double[] T, double[] Response) ComputePartialAssosiationCurve(double[] refData, SampleFlowPhase phaseToPlot,int fps=8)
        {
            double[] T = new double[phaseToPlot.T2 - phaseToPlot.T1];
            double[] curve = new double[phaseToPlot.T2 - phaseToPlot.T1];
            int steping =fps;
            double RBaseline = 0;
            for (int i = 0; i < steping; i++)
            {
                RBaseline += refData[phaseToPlot.T0 + phaseToPlot.TStart - i];
            }
            RBaseline /= steping;
            double R0 = 0;
            for (int i = 0; i < steping; i++)
            {
                R0 += refData[phaseToPlot.T0 + phaseToPlot.T1 + steping / 2 - i];
            }
            R0 /= steping;
            double InitR = R0 - RBaseline;
            double k1C = KOn1 * phaseToPlot.Concentration;
            double kBar = k1C + KOff1;
            // This is the equilibrium plateau. For example, KOn1 = 1e5, concentration 1e-7 and
            // KOff1 = 0.01 give k1C = 0.01, kBar = 0.02 and Rt = RMax/2.
            double Rt = k1C * RMax / kBar;
            for (int i = 0; i < T.Length; i++)
            {
                T[i] = phaseToPlot.T0 + phaseToPlot.T1 + i;
                // i/fps is the elapsed time in seconds. At i = 0 the value equals R0, and it
                // approaches RBaseline + Rt with time constant 1/kBar.
                curve[i] = RBaseline + Rt * (1 - (1 - InitR / Rt) / Math.Exp(kBar * i / fps));
            }
            return  (T, curve);
        }
        /// <summary>
        /// Builds a trace of TEnd frames. It is zero before TStart, rises from zero between TStart
        /// and TPeak, and then decays at KOff1 until TEnd.
        /// </summary>
        public double[] ComputeFittingCurve(SampleFlowPhase tSetup, int fps = 8,double dissR0=double.NaN)
        {
            double[] Rt = new double[tSetup.TEnd];
            for (int i = 0; i < tSetup.TStart; i++) { Rt[i] = 0; }
            double kBar;
            double R0;
            double k1C = KOn1 * tSetup.Concentration;
            kBar = k1C + KOff1;
            R0 = k1C * RMax / kBar;
            for (int i = 0; i < tSetup.TPeak - tSetup.TStart; i++) { Rt[i + tSetup.TStart] = R0 - R0 / Math.Exp(kBar * i / fps); }
            // When no dissociation start is given, the decay begins from the last association
            // value, so the curve is continuous at TPeak. This needs TPeak > TStart.
            if (double.IsNaN(dissR0)) { dissR0 = Rt[tSetup.TPeak - 1]; };
            for (int i = 0; i < tSetup.TEnd - tSetup.TPeak; i++) { Rt[i + tSetup.TPeak] = dissR0 / Math.Exp(KOff1 * i / fps); }
            return Rt;
        }

        public override string Discription => "Traditional Biacore Curve Fitting";

        public override IEnumerable<ScottPlot.Plot> GetPlots()
        {
            yield break;
        }

        public void ComputeFitQuality(double[] rawCurve)
        {
            int counter = 0;
            double YTotal = 0;
            double yTotal = 0;
            double YyTotal = 0;
            double Y2Total = 0;
            double y2Total = 0;
            foreach (var p in PlottingData)
            {
                for (int i = 0; i < p.data.Length; i++)
                {
                    counter++;
                    var predictResult = p.data[i] + p.startLevel;
                    var realResult = rawCurve[p.xStart + i];
                    YTotal += predictResult;
                    yTotal += realResult;
                    YyTotal += predictResult * realResult;
                    Y2Total += predictResult * predictResult;
                    y2Total += realResult * realResult;
                }
            }
            // This is sum((Y - y)^2) expanded into running sums, which is the residual sum of
            // squares. The next line gives the total sum of squares of the raw points about their
            // mean.
            var chiSquared = Y2Total + y2Total - 2 * YyTotal;
            var chiSquaredTotal = y2Total - yTotal * yTotal / counter;
            // Chi is the root-mean-square residual, and RSq is 1 minus the residual-to-total
            // ratio. With no points, both divisions are 0/0 and give NaN.
            QualityChi = Math.Sqrt(chiSquared / counter);
            QualityRSq = 1 - chiSquared / chiSquaredTotal;
        }
        #endregion
        public SampleSpotKinetics():this(float.NaN, float.NaN, float.NaN, float.NaN)
        {
            IsFittingSuccessful = false;
        }
        private int Row = -1;
        private int Col = -1;
        public SampleSpotKinetics(float rmax,float chisq, float pKOn1, float pKOff1):this(rmax, chisq , pKOn1, pKOff1,0, 0)
        {
        }

        public SampleSpotKinetics(float rmax, float chisq, float pKOn1, float pKOff1, float pKOn2, float pKOff2)
        {
            this.IsFittingSuccessful = true;
            this.RMax = rmax;
            this.PKOn1 = pKOn1;
            this.PKOn2 = pKOn2;
            this.PKOff1 = pKOff1;
            this.PKOff2 = pKOff2;
        }
        ///<inheritdoc/>
        public override bool IsFittingSuccessful { get; set; }
        ///<inheritdoc/>

        public override float RMax { get; set; }
        public float PKOn1 { get; set; }
        public float PKOff1 { get; set; }
        public float PKD1 => PKD;
        ///<inheritdoc/>
        public override float PKD => PKOff1 - PKOn1;
        public float KOn1 => (float)Math.Pow(10, -PKOn1);
        public float KOff1 => (float)Math.Pow(10, -PKOff1);
        ///<inheritdoc/>
        public override float KD => (float)Math.Pow(10, -PKD);

        public float PKOn2 { get; set; }

        public float PKOff2 { get; set; }

        public float PKD2 => PKOff2 - PKOn2;

        public float KOn2 => (float)Math.Pow(10, -PKOn2);
        public float KOff2 => (float)Math.Pow(10, -PKOff2);
        public float KD2 => (float)Math.Pow(10, -PKD2);

        public static readonly SampleSpotKinetics dummy = new SampleSpotKinetics();
    }
}
