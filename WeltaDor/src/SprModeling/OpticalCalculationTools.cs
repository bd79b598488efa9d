/*
 * Models the optics of a glass, film and sample stack. One method maps an angle in the glass to a
 * compression ratio through the prism, and a nested lookup table inverts that mapping by
 * bisection. Three overloads compute the reflection of a layered film stack by recursively
 * combining interface coefficients; they share one algorithm and differ only in which inputs are
 * tensors (the sample index only, everything, or nothing). All three need film thickness and
 * wavelength in the same length unit, since each layer's phase is 2·k·d with k scaled by 2π/λ.
 */
namespace WeltaDor.SprModeling
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TorchSharp;
    using Complex = System.Numerics.Complex;

    /// <summary>
    /// 用于计算光学数据的工具包
    /// </summary>
    public static class OpticalCalculationTools
    {
        /// <summary>
        /// 将光源入射到玻璃上的角度转换成被压缩后的光入射到玻璃上的角度
        /// </summary>
        /// <param name="incidenceAngle">需要转换的光弧度值</param>
        /// <param name="glassRI">玻璃折射率</param>
        /// <param name="prismRI">棱镜折射率</param>
        /// <param name="prismAngle">棱镜的顶角</param>
        /// <param name="installAngle">压缩光学中与光轴的安装偏角</param>
        /// <returns></returns>
        public static double IncidenceAngleToCompressionRatio(double incidenceAngle, double glassRI, double prismRI,
            double prismAngle, double installAngle = 0)
        {
            // Snell's law at the glass–prism boundary gives theta1, the angle inside the prism; if
            // sin(incidenceAngle)·glassRI/prismRI exceeds 1, Math.Asin returns NaN and so does the
            // result.
            double theta1 = Math.Asin(Math.Sin(incidenceAngle) * glassRI / prismRI);
            // Simplifies to prismAngle − theta1, the angle of incidence on the prism's exit face.
            double theta2 = Math.PI / 2 - (Math.PI - prismAngle - (Math.PI / 2 - theta1));
            // Refraction out of the exit face into a medium of index 1, so theta3 is the outgoing
            // angle; it is NaN when |sin(theta2)·prismRI| > 1.
            double theta3 = Math.Asin(Math.Sin(theta2) * prismRI);

            double theta4 = Math.PI / 2 + theta2 - prismAngle;
            double theta5 = Math.PI / 2 - theta2;
            double theta6 = Math.PI / 2 - theta3;
            double theta7 = Math.PI / 2 + installAngle;

            // Since sin(π/2 + x) = cos x, this equals
            // cos(theta1)·cos(installAngle)/(cos(theta2)·cos(theta3)). With glassRI 1.51, prismRI
            // 1.72, prismAngle π/3 and no install angle, π/4 gives theta1≈0.670, theta2≈0.377,
            // theta3≈0.686 and a ratio ≈1.09, while π/2 gives ≈0.48, so the ratio falls as the
            // angle grows.
            return 1 / (Math.Sin(theta5) / Math.Sin(theta4) * (Math.Sin(theta6) / Math.Sin(theta7)));
        }
        /// <summary>
        /// Kretschmann模型光学
        /// </summary>
        /// <param name="ri">棱镜对面层折射率</param>
        /// <param name="multilayerEnumerable">多层物质折射率及其厚度</param>
        /// <param name="riIn">棱镜折射率</param>
        /// <param name="theta">光入射弧度</param>
        /// <param name="lambda">波长</param>
        /// <returns></returns>
        public static torch.Tensor ReflectiveIndexToSPRIntensity(torch.Tensor ri, (System.Numerics.Complex, torch.Tensor)[] multilayerEnumerable, double riIn,
            double theta, double lambda)
        {
            // Works on a copy; an empty array makes h[0] and the last-element lookups throw,
            // unlike the double overload, which substitutes a dummy layer.
            var multilayer = multilayerEnumerable.ToArray();
            // (riIn·sinθ)², the squared tangential index that Snell's law keeps constant through
            // every layer.
            double sqSinThetaN0 = (Math.Sin(theta) * riIn);
            sqSinThetaN0 *= sqSinThetaN0;
            var pi2overLambda = (2 * Math.PI) / lambda;

            // Normal wavevector component in each film, (2π/λ)·sqrt(n² − (riIn·sinθ)²); the
            // complex square root keeps absorbing or evanescent layers finite.
            var valueK = multilayer.Select(s => Complex.Sqrt(s.Item1 * s.Item1 - sqSinThetaN0) * pi2overLambda).ToArray();

            // Same component in the sample, computed element-wise because the sample index is a
            // tensor.
            torch.Tensor k = (ri * ri - sqSinThetaN0).sqrt() * pi2overLambda;
            // Equals the incident-medium component, since sqrt(riIn² − riIn²·sin²θ) = riIn·cosθ.
            double K0 = 2 * Math.PI * riIn * Math.Cos(theta) / lambda;
            // h[s] is the p-polarised interface coefficient (n2²·k1 − n1²·k2)/(n2²·k1 + n1²·k2)
            // between the previous medium (the glass when s = 0) and film s.
            System.Numerics.Complex[] h = Enumerable.Range(0, multilayer.Length).Select(s =>
            {
                System.Numerics.Complex n1 = s == 0 ? riIn : multilayer[s - 1].Item1;
                var n2 = multilayer[s].Item1;
                var k1 = s == 0 ? K0 : valueK[s - 1];
                var k2 = valueK[s];
                var n1sq = n1 * n1;
                n2 *= n2;
                var k11 = n2 * k1;
                var k12 = n1sq * k2;
                return (k11 - k12) / (k11 + k12);
            }).ToArray();

            // Round-trip phase factor exp(2i·k·d) of each film; it becomes a tensor because the
            // thickness is one.
            var m = Enumerable.Range(0, multilayer.Length).Select(s => (2 * Complex.ImaginaryOne * valueK[s] * multilayer[s].Item2).exp()).ToArray();

            // Closing interface between the last film and the sample, in the same p-polarised
            // form.
            torch.Tensor ma = ri * ri * valueK[valueK.Length - 1];
            torch.Tensor mb = (multilayer[multilayer.Length - 1].Item1 * multilayer[multilayer.Length - 1].Item1) * k;
            var h_last = (ma - mb) / (ma + mb);

            // Folds interfaces from the sample inward: each step combines the next interface
            // toward the glass with the stack below it, delayed by the intervening film's phase,
            // r = (h + m·r)/(1 + h·m·r). With one film the loop does not run.
            torch.Tensor r = h_last;

            for (int i = m.Length - 1; i > 0; i--)
            {
                torch.Tensor tmp = m[i] * r;
                r = (tmp + h[i]) / (1 + tmp * h[i]);
            }

            // Returns the magnitude of the amplitude coefficient, not its square.
            return ((r * m[0] + h[0]) / (1 + r * m[0] * h[0])).abs();
        }

        /// <summary>
        /// 标量计算折射率的情况下的光学计算
        /// </summary>
        /// <param name="ri">棱镜对面层折射率</param>
        /// <param name="multilayerEnumerable">多层物质折射率及其厚度</param>
        /// <param name="riIn">水的折射率</param>
        /// <param name="theta">弧度</param>
        /// <param name="lambda">光波长</param>
        /// <returns></returns>
        public static torch.Tensor ReflectiveIndexToSPRIntensity(torch.Tensor ri, (torch.Tensor, torch.Tensor)[] multilayerEnumerable, double riIn,
            torch.Tensor theta, double lambda)
        {
            // Same algorithm as the overload above, but the angle and every film index and
            // thickness are tensors, so all intermediate values broadcast element-wise; it also
            // needs at least one film.
            var multilayer = multilayerEnumerable.ToArray();
            torch.Tensor sqSinThetaN0 = (theta.sin() * riIn);
            sqSinThetaN0 *= sqSinThetaN0;
            var pi2overLambda = (2 * Math.PI) / lambda;

            torch.Tensor[] valueK = multilayer.Select(s => (s.Item1 * s.Item1 - sqSinThetaN0).sqrt() * pi2overLambda).ToArray();

            torch.Tensor k = (ri * ri - sqSinThetaN0).sqrt() * pi2overLambda;
            // Per-element riIn·cosθ wavevector of the glass, matching the per-element angle.
            torch.Tensor K0 = (2 * Math.PI * riIn) * theta.cos() / lambda;
            torch.Tensor[] h = Enumerable.Range(0, multilayer.Length).Select(s =>
            {
                torch.Tensor n1 = s == 0 ? riIn : multilayer[s - 1].Item1;
                var n2 = multilayer[s].Item1;
                var k1 = s == 0 ? K0 : valueK[s - 1];
                var k2 = valueK[s];
                var n1sq = n1 * n1;
                n2 *= n2;
                var k11 = n2 * k1;
                var k12 = n1sq * k2;
                return (k11 - k12) / (k11 + k12);
            }).ToArray();

            var m = Enumerable.Range(0, multilayer.Length).Select(s => (2 * Complex.ImaginaryOne * valueK[s] * multilayer[s].Item2).exp()).ToArray();

            torch.Tensor ma = ri * ri * valueK[valueK.Length - 1];
            torch.Tensor mb = (multilayer[multilayer.Length - 1].Item1 * multilayer[multilayer.Length - 1].Item1) * k;
            var h_last = (ma - mb) / (ma + mb);

            // h_last is already a tensor here, so no wrapping is needed.
            torch.Tensor r = h_last;

            for (int i = m.Length - 1; i > 0; i--)
            {
                torch.Tensor tmp = m[i] * r;
                r = (h[i] + tmp) / (1 + h[i] * tmp);
            }

            return ((h[0] + r * m[0]) / (1 + h[0] * r * m[0])).abs();
        }

        /// <summary>
        /// Scalar version of the same recursion.
        /// </summary>
        public static double ReflectiveIndexToSPRIntensity(double ri, (Complex, double)[] multilayerEnumerable, double riIn,
            double theta, double lambda)
        {
            var multilayer = multilayerEnumerable.ToArray();
            // With no films, a zero-thickness layer with the glass index is substituted: its h[0]
            // is 0 and its phase factor is 1, so the result reduces to |h_last|, the single
            // glass–sample interface.
            if (multilayer.Length == 0)
            {
                multilayer = new[] {((Complex) riIn, 0.0)};
            }

            double sqSinThetaN0 = (Math.Sin(theta) * riIn);
            sqSinThetaN0 *= sqSinThetaN0;
            var pi2overLambda = (2 * Math.PI) / lambda;

            var valueK = multilayer.Select(s => Complex.Sqrt(s.Item1 * s.Item1 - sqSinThetaN0) * pi2overLambda).ToArray();

            // The cast to Complex makes the root imaginary rather than NaN when the sample index
            // is below riIn·sinθ, the total-internal-reflection case.
            Complex k = Complex.Sqrt((Complex) (ri * ri - sqSinThetaN0)) * pi2overLambda;
            double K0 = 2 * Math.PI * riIn * Math.Cos(theta) / lambda;
            Complex[] h = Enumerable.Range(0, multilayer.Length).Select(s =>
            {
                Complex n1 = s == 0 ? riIn : multilayer[s - 1].Item1;
                var n2 = multilayer[s].Item1;
                var k1 = s == 0 ? K0 : valueK[s - 1];
                var k2 = valueK[s];
                var n1sq = n1 * n1;
                n2 *= n2;
                var k11 = n2 * k1;
                var k12 = n1sq * k2;
                return (k11 - k12) / (k11 + k12);
            }).ToArray();

            var m = Enumerable.Range(0, multilayer.Length).Select(s => Complex.Exp(2 * Complex.ImaginaryOne * valueK[s] * multilayer[s].Item2)).ToArray();

            var ma = (Complex) (ri * ri) * valueK[valueK.Length - 1];
            var mb = multilayer[multilayer.Length - 1].Item1 * multilayer[multilayer.Length - 1].Item1 * k;
            var h_last = (ma - mb) / (ma + mb);

            var r = h_last;

            for (int i = m.Length - 1; i > 0; i--)
            {
                var tmp = m[i] * r;
                r = (h[i] + tmp) / (1 + h[i] * tmp);
            }

            Complex r2 = (h[0] + r * m[0]) / (1 + h[0] * r * m[0]);

            // Magnitude of the amplitude coefficient, as in the tensor overloads.
            return Complex.Abs(r2);
        }

        /// <summary>
        /// 优化像素处理
        /// </summary>
        public class IncidenceAngleLookupTable
        {
            /// <summary>
            /// Defaults for the ratio function and the angle span it is sampled over; AngleToRatio
            /// passes no install angle. The search assumes the ratio does not rise from AngleStart
            /// to AngleEnd, as holds with these defaults.
            /// </summary>
            public double GlassRI { get; init; } = 1.51;
            public double PrismRI { get; init; } = 1.72;
            public double PrismAngle { get; init; } = Math.PI / 3;
            public double AngleStart { get; init; } = Math.PI / 4;
            public double AngleEnd { get; init; } = Math.PI / 2;

            /// <summary>
            /// The search stops once the bracketing angle interval is narrower than this, in
            /// radians.
            /// </summary>
            public double Precision { get; init; } = 0.001;

            private double AngleToRatio(double angle)
                => IncidenceAngleToCompressionRatio(angle, GlassRI, PrismRI,
                    PrismAngle);

            /// <summary>
            /// Sorted by ascending angle and only ever grows: every bisection midpoint stays in the
            /// list, so later lookups reuse it.
            /// </summary>
            private System.Collections.Generic.LinkedList<(double angle, double ratio)> lookupList =
                new System.Collections.Generic.LinkedList<(double angle, double ratio)>();

            /// <summary>
            /// 是否已经经过Init
            /// </summary>
            /// <exception cref="Exception"></exception>
            public void Init()
            {
                // Seeds the list with the two endpoints; it must run once before the indexer,
                // which otherwise dereferences a null currentNode, and a second call throws.
                if (lookupList.Count > 0)
                    throw new Exception("Init Performed Once");
                lookupList.AddFirst((AngleStart, AngleToRatio(AngleStart)));
                lookupList.AddLast((AngleEnd, AngleToRatio(AngleEnd)));
                currentNode = lookupList.First!;
            }

            /// <summary>
            /// Cursor kept between lookups, so a lookup near the previous ratio starts next to the
            /// bracket already found.
            /// </summary>
            private System.Collections.Generic.LinkedListNode<(double angle, double ratio)> currentNode;

            /// <summary>
            /// Returns the angle whose ratio matches compressionRatio to within Precision, by
            /// walking the cursor and bisecting; reading it mutates the list and the cursor.
            /// </summary>
            public double this[double compressionRatio]
            {
                get
                {
                    while (true)
                    {
                        // The cursor is a left bracket when its ratio is at least the target;
                        // otherwise the target lies at a smaller angle. At the last node, a target
                        // below its ratio lies past AngleEnd.
                        if (currentNode.Value.ratio >= compressionRatio)
                        {
                            if (currentNode == lookupList.Last)
                                throw new ArgumentException("Lookup Out of Range");
                            var nextNode = currentNode.Next!;
                            // Bracket found: return the midpoint if the interval is narrow enough,
                            // else insert it and keep the half that still brackets. From π/4 to
                            // π/2 (width ≈0.785) with Precision 0.001, ten halvings reach
                            // ≈0.00077, so a fresh lookup adds at most ten nodes.
                            if (nextNode.Value.ratio <= compressionRatio)
                            {
                                double midAngle = (currentNode.Value.angle + nextNode.Value.angle) / 2;
                                if (nextNode.Value.angle - currentNode.Value.angle < Precision)
                                    return midAngle;
                                double midRatio = AngleToRatio(midAngle);
                                lookupList.AddAfter(currentNode,
                                    (midAngle, midRatio));
                                // Moving onto the midpoint keeps the target between the cursor and
                                // its next node; otherwise the cursor stays and the midpoint
                                // becomes its new neighbour.
                                if (midRatio >= compressionRatio)
                                    currentNode = currentNode.Next!;
                            }
                            else
                            {
                                // The target is beyond the next node, so step forward.
                                currentNode = nextNode;
                            }
                        }
                        else
                        {
                            // A target ratio above the first node's means an angle before
                            // AngleStart.
                            if (currentNode == lookupList.First)
                                throw new ArgumentException("Lookup Out of Range");
                            currentNode = currentNode.Previous!;
                        }
                    }
                }
            }
        }
    }
}
