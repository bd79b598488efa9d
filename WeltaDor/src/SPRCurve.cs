/*
 * Wraps a fitted reflectivity curve, given as coefficients evaluated by CVTools.多项式求值, over a grid
 * of at least 251 CompressionRatios whose first entry exceeds entry 250. The constructor finds the
 * stationary points, records the lowest one and rescales the coefficients so the peak becomes 1.
 * Values can then be read by abscissa, angle or arm position, where arm position i/10 maps to grid
 * index i. Derived properties are computed once and cached.
 */
using OpenCvSharp;
using System.Collections.Generic;
using System.Linq;
using System;
using WeltaDor.SprModeling;

namespace WeltaDor
{
    [Obsolete]
    public class SPRCurve
    {
        const int ScanEndPos = 250;

        /// <summary>
        /// The first element is the normalized lowest in-range stationary value. The second is its
        /// abscissa, which the angle properties treat as a cosine.
        /// </summary>
        public (double minReflection, double cosTheta) MinReflection_CosTheta { get; private set; }

        public double ArgMinReflectionArmPosition
        {
            get
            {
                // Finds the grid interval whose ratios bracket the minimum's abscissa and
                // interpolates linearly. For example, ratios 0.50 and 0.48 at i = 30 with a target
                // of 0.49 give 3.0 + 0.1·0.5 = 3.05. If no interval brackets it, the result stays
                // NaN and the search repeats on each read.
                if (double.IsNaN(argMinArmPosition))
                {
                    for (int i = 0; i < 249; i++)
                    {
                        var cosThetaL = ArgMinReflectionThetaCosine - CompressionRatios[i];
                        var cosThetaR = ArgMinReflectionThetaCosine - CompressionRatios[i + 1];
                        if (cosThetaL * cosThetaR <= 0)
                        {
                            argMinArmPosition = i / 10.0 + 0.1 * cosThetaL / (CompressionRatios[i + 1] - CompressionRatios[i]);
                            break;
                        }
                    }
                }
                return argMinArmPosition;
            }
        }
        public double ArgMinReflectionThetaCosine => MinReflection_CosTheta.cosTheta;
        public double ArgMinReflectionThetaDegree => Math.Acos(MinReflection_CosTheta.cosTheta) * 180 / Math.PI;
        private List<double> thetas = null;

        /// <summary>
        /// The threshold sits ratio of the way from the curve minimum (clamped to 0..1) up to 1, so
        /// a minimum of 0.3 and a ratio of 0.2 give 0.44. Returns the arm position where the curve
        /// first falls below the threshold, or 0 if it never does.
        /// </summary>
        public double GetOptimalArmPos(double ratio = 0.2)
        {
            double optEta = 1;
            foreach (var d in DataArray) optEta = Math.Min(d, optEta);
            optEta = Math.Max(optEta, 0);

            double threshold = (1 - optEta) * ratio + optEta;
            for (int i = 0; i < DataArray.Length - 1; i++)
            {
                if (DataArray[i] >= threshold && DataArray[i + 1] < threshold)
                {
                    return i / 10.0;
                }
            }
            return 0;
        }

        private double argMinArmPosition = double.NaN;

        private double minK_dTheta = double.NaN;

        public double MinK_dTheta
        {
            get
            {
                if (double.IsNaN(minK_dTheta))
                {
                    // Steps from the minimum toward smaller angles in 0.1 degree steps and keeps
                    // the smallest sample-to-sample difference. The walk ends only once a sample
                    // exceeds 0.7, and the result is then scaled by 100.
                    double d0 = this[ArgMinReflectionThetaDegree, SPRIndexingType.DegreeAngle];
                    var start = ArgMinReflectionThetaDegree - 0.1;
                    while (true)
                    {
                        double d1 = this[start, SPRIndexingType.DegreeAngle];
                        if (double.IsNaN(minK_dTheta)) { minK_dTheta = d0 - d1; d0 = d1; }
                        else
                        {
                            minK_dTheta = Math.Min(minK_dTheta, d0 - d1);
                            d0 = d1;
                        }
                        if (d1 > 0.7) { break; }
                        start -= 0.1;
                    }
                    minK_dTheta *= 100;
                }
                return minK_dTheta;
            }
        }


        public SPRIndexingType 多项式索引类型 { get; private set; }
        public IReadOnlyList<double> Coeff { get; private set; }

        public IReadOnlyList<double> CompressionRatios { get; private set; }
        public IReadOnlyList<double> Thetas
        {
            get
            {
                if (thetas == null)
                {
                    // Converts arm positions 0.0 to 24.9 in 0.1 steps with
                    // PositionTransformFilmAngle and scales them by 180/π. The list is built on
                    // first read and reused afterwards.
                    thetas = Enumerable.Range(0, ScanEndPos).Select((int s) =>
                    {
                        return ArmPositionToLightAngle.PositionTransformFilmAngle(s / 10.0, 0.0);
                    }).Select(s =>s * 180 / Math.PI).ToList();
                }
                return thetas;
            }
        }

        Lazy<double[]> dataArray;

        public double[] DataArray => dataArray.Value;

        public static implicit operator double[](SPRCurve c)
        {
            return c.DataArray;
        }

        public double this[double ind, SPRIndexingType indexType = SPRIndexingType.AngleCompressionRatio]
        {
            get
            {
                // Every index type is reduced to an abscissa for Coeff. Ratios pass through
                // unchanged, and angles are replaced by their cosine, with degrees converted to
                // radians first.
                switch (indexType)
                {
                    case SPRIndexingType.AngleCompressionRatio: return CVTools.多项式求值(Coeff, ind);
                    case SPRIndexingType.ArchAngle: return CVTools.多项式求值(Coeff, Math.Cos(ind));
                    case SPRIndexingType.DegreeAngle: return CVTools.多项式求值(Coeff, Math.Cos(ind * Math.PI / 180)); ;
                    case SPRIndexingType.ArmPosition:
                        {
                            // The weights (b - 10·ind) and (10·ind - a) sum to one; for example,
                            // ind = 2.35 gives a = 23, b = 24 and 0.5 on each. b must stay below
                            // 250.
                            var a = (int)(ind * 10);
                            var b = a + 1;
                            var theta = Thetas[a] * (b - (ind * 10)) + Thetas[b] * ((ind * 10) - a);
                            return CVTools.多项式求值(Coeff, Math.Cos(theta * Math.PI / 180));
                        }
                    default: throw new ArgumentOutOfRangeException(nameof(indexType));
                }
            }
        }

        public Rect2f? AreaInImg { get; private set; }



        /// <summary>
        /// The caller's coef array is rescaled in place and kept as Coeff, and polynomialIndexes is
        /// kept as CompressionRatios.
        /// </summary>
        internal unsafe SPRCurve(double[] coef, IReadOnlyList<double> polynomialIndexes, Rect2f? areaInImg, SPRIndexingType indexType = SPRIndexingType.AngleCompressionRatio)
        {
            AreaInImg = areaInImg;
            多项式索引类型 = indexType;
            using (var x = new Mat(coef.Length - 1, 1, MatType.CV_64FC1))
            {
                var pXCs = (double*)x.DataStart;
                // Fills x with the derivative coefficients coef[i]·i in ascending power order, so
                // the roots SolvePoly returns are the curve's stationary points.
                for (int i = 1; i <= x.Rows; i++)
                {
                    pXCs[i - 1] = coef[i] * i;
                }
                using Mat dst = new Mat();
                Cv2.SolvePoly(x, dst, 300);
                var pDst = (double*)dst.DataStart;
                (double min, double minX) minP = (double.MaxValue, double.NaN);
                var max = CVTools.多项式求值(coef, polynomialIndexes[0]);

                // SolvePoly returns each complex root as two doubles, real then imaginary part.
                // Only real roots strictly inside the grid's range are evaluated.
                var cCounter = dst.Rows * 2;
                for (int i = 0; i < cCounter; i += 2)
                {
                    {
                        if (pDst[i + 1] == 0 && pDst[i] < polynomialIndexes[0] && pDst[i] > polynomialIndexes[ScanEndPos])
                        {
                            var s = CVTools.多项式求值(coef, pDst[i]);
                            if (s < minP.min)
                            {
                                minP.min = s;
                                minP.minX = pDst[i];
                            }
                            if (s > max) { max = s; }
                        }
                    }
                }
                // Dividing by the largest value scales the peak to 1 and puts the minimum on the
                // same scale.
                minP.min /= max;
                MinReflection_CosTheta = minP;
                for (int i = 0; i < coef.Length; i++)
                {
                    coef[i] /= max;
                }
                for (int i = 0; i < x.Rows; i++)
                {
                    (*(pXCs + i)) /= max;
                }
                CompressionRatios = polynomialIndexes;
                Coeff = coef;
                dataArray = new Lazy<double[]>(() =>
                {
                    var da = new double[ScanEndPos];
                    for (int i = 0; i < ScanEndPos; i++)
                    {
                        da[i] = this[CompressionRatios[i], SPRIndexingType.AngleCompressionRatio];
                    }
                    return da;
                });
            }
        }


    }
}
