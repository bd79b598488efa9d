/*
 * Describes a layered optical stack, made of an incident medium, ordered films and an outgoing
 * sample, and computes its reflection at a wavelength and angle. FrenselReflection folds
 * per-interface p-polarised coefficients together through RouConnect and returns |r|². The
 * obsolete LightPass multiplies TransportMatrix values with each film's PropagationMatrix. Indices
 * are read from the IOpticalMaterial indexers on every call, so a changed material or thickness
 * shows up on the next call.
 */
namespace WeltaDor.SprModeling
{
    using System;
    using System.Collections.Generic;
    using System.Numerics;

    /// <summary>
    /// 光学模型结构
    /// </summary>
    public class OpticalComplex
    {
        /// <summary>
        /// 入射材料
        /// </summary>
        public IOpticalMaterial MaterialIn { get; private set; }
        /// <summary>
        /// 出射材料
        /// </summary>
        public IOpticalMaterial MaterialOut { get; private set; }
        /// <summary>
        /// 导光膜系
        /// </summary>
        public IList<OpticalFilm> Films { get; private set; }
        /// <summary>
        /// 创建新的光学模型
        /// </summary>
        /// <param name="inbound">玻璃(入射介质)</param>
        /// <param name="outbound">样品(出射介质)</param>
        /// <param name="films">Films 不为null 表述用于导光的薄膜物质 为null表示没有</param>
        public OpticalComplex(IOpticalMaterial inbound, IOpticalMaterial outbound, IList<OpticalFilm> films)
        {
            MaterialIn = inbound;
            MaterialOut = outbound;
            // Films is stored as given and may be null, which means no films.
            Films = films;
        }

        /// <summary>
        /// 计算两个菲涅尔反射系数之间的合成复振幅反射系数
        /// </summary>
        /// <param name="rouLeft">从大棱镜入射到导光层的入射菲涅尔反射系数</param>
        /// <param name="rouRight">光线回到大棱镜的反射菲涅尔反射系数</param>
        /// <param name="k">从导光层的上下界面反复折返行进的光波矢量 在导光层中方向的分量大小 2π/λ 与 在该层物质中入射角的余弦之积</param>
        /// <param name="d">此导光层的厚度</param>
        /// <returns></returns>
        public static System.Numerics.Complex RouConnect(System.Numerics.Complex rouLeft, System.Numerics.Complex rouRight, System.Numerics.Complex k, double d)
        {
            // exp(2i·k·d) is the round-trip phase through the layer; the ratio is the geometric
            // sum of all multiple reflections between its two interfaces.
            var tmp = (System.Numerics.Complex.Exp(2 * System.Numerics.Complex.ImaginaryOne * k * d));
            return (rouLeft + rouRight * tmp) / (1 + rouLeft * rouRight * tmp);
        }

        /// <summary>
        /// 该光学复合层的反射率
        /// 没有处理P偏振或S偏振
        /// </summary>
        /// <param name="waveLength">波长(nm)</param>
        /// <param name="theta">光线在大棱镜内的入射角余弦值</param>
        /// <returns></returns>
        public double FrenselReflection(float waveLength, double theta)
        {
            double lambda = waveLength * 1e-9;
            double lambda2 = lambda * lambda;

            // theta goes into Sin and Cos, so it is an angle in radians; f1, (nin·sinθ/λ)², is the
            // tangential component that stays constant through every layer.
            var nin = MaterialIn[waveLength];

            //Fi 是一个恒量
            var f1 = nin / lambda *
                     System.Numerics.Complex.Sin(theta) * (nin / lambda * System.Numerics.Complex.Sin(theta));

            var k0 = 2 * Math.PI * nin / lambda * System.Numerics.Complex.Cos(theta);

            List<System.Numerics.Complex> k = new List<System.Numerics.Complex>();
            foreach (var s in Films ?? new List<OpticalFilm>())
            {
                // Normal wavevector component in each film, 2π·sqrt(n²/λ² − f1).
                k.Add(2 * Math.PI * System.Numerics.Complex.Sqrt(s.Material[waveLength] * s.Material[waveLength] / lambda2 - f1));
            }

            var kout = 2 * Math.PI * System.Numerics.Complex.Sqrt(MaterialOut[waveLength] * MaterialOut[waveLength] / lambda2 - f1);

            System.Numerics.Complex rou = System.Numerics.Complex.Zero;

            // With no films, the incident medium meets the sample at a single interface.
            if (Films == null || Films.Count == 0)
            {
                var mIn = MaterialOut[waveLength] * MaterialOut[waveLength] * k0;
                var mOut = nin * nin * kout;
                rou = (mIn - mOut) / (mIn + mOut);
                return rou.Magnitude * rou.Magnitude;
            }

            var nfilm0 = Films[0].Material[waveLength];

            {
                // Every interface uses the p-form (n_right²·k_left − n_left²·k_right)/(sum); here
                // the left side is the incident medium and the right side the first film.
                var m1 = nfilm0 * nfilm0 * k0;
                {
                    var m2 = nin * nin * k[0];
                    rou = (m1 - m2) / (m1 + m2);
                    var rs = new List<System.Numerics.Complex> { rou };
                    // Collects each inner film interface coefficient; they are joined from the
                    // sample side once all are known; with one film the loop is skipped.
                    for (int i = 1; i < k.Count; ++i)
                    {
                        var nl = Films[i].Material[waveLength];
                        var nr = Films[i - 1].Material[waveLength];

                        var mk11 = nl * nl * k[i - 1];
                        var mk12 = nr * nr * k[i];

                        var rouconn = (mk11 - mk12) / (mk11 + mk12);
                        rs.Add(rouconn);
                    }

                    {
                        int i = Films.Count - 1;
                        var noutfinal = MaterialOut[waveLength];
                        var nfilm = Films[i].Material[waveLength];
                        {
                            // Closing interface from the last film into the sample; then each film,
                            // last to first, joins its front interface to the result so far.
                            var inesc = noutfinal * noutfinal * k[i];
                            var latter = nfilm * nfilm * kout;
                            rou = (inesc - latter) / (inesc + latter);
                            for (int j = i; j >= 0; --j)
                                rou = RouConnect(rs[j], rou, k[j], Films[j].Thickness * 1e-9);
                            // Returns reflectance, the squared magnitude, unlike the static tools,
                            // which return the magnitude.
                            return rou.Magnitude * rou.Magnitude;
                        }
                    }
                }

            }
        }
        /// <summary>
        ///  入射光在光波导层的透光 Ps. to be Obsolete
        /// </summary>
        /// <param name="wavelength">波长</param>
        /// <param name="theta">光入射角</param>
        /// <param name="polariseP">true为P偏振方向，false为S偏振方向,</param>
        /// <returns>Item1 导光层入射到样品的发射入射比，Item2 样品的反射透过比 Item1 = |brp|^2;  Item2 = (Real(Materialout) Real(Cos(thetaout)) |tr1|^2) / (Real(Materialin) Cos(theta)) - |brp|</returns>
        [Obsolete("里面有位置的错误还没有改好,请使用FrenselReflection")]
        public (double, double) LightPass(float wavelength, double theta, bool polariseP = true)
        {
            // 透射率 公式来源 基频光子学

            List<TransportMatrix> ms = new List<TransportMatrix>();
            var nin = MaterialIn[wavelength];
            var coin = Complex.Cos(theta);
            var sin = System.Numerics.Complex.Sin(theta) * nin;

            // Matrix chain: the inverse dynamic matrix of the incident medium, then for each film
            // its dynamic, propagation and inverse dynamic matrices, and last the outgoing
            // medium's dynamic matrix.
            var tmrA = (TransportMatrix.GetDynamicMatrix(MaterialIn, wavelength, coin, polariseP));
            //ns01
            ms.Add(tmrA.Inverse());

            // A null Films list is treated as no films.
            if (Films != null)
                for (int i = 0; i < Films.Count; ++i)
                {
                    var nf = Films[i].Material[wavelength];
                    // Cosine of the refracted angle in the film, from Snell's law nin·sinθ =
                    // nf·sinθf.
                    var cof = Complex.Cos(Complex.Asin((sin) / (nf)));

                    var tmrB = (TransportMatrix.GetDynamicMatrix(Films[i].Material, wavelength, cof, polariseP));
                    ms.Add(tmrB);

                    var pmx = Films[i].PropagationMatrix(wavelength, cof);
                    ms.Add(pmx);

                    ms.Add(tmrB.Inverse());
                }


            //ns11
            var noutfinal = MaterialOut[wavelength];
            var cout = Complex.Cos(Complex.Asin((sin) / (noutfinal)));
            var tmrC = (TransportMatrix.GetDynamicMatrix(MaterialOut, wavelength, cout, polariseP));
            ms.Add(tmrC);

            var l = ms[0];

            for (int i = 1; i < ms.Count; i++)
            {
                l = l * ms[i];
            }

            //透射出来的功率 = |两个lightptass相除|^2
            Complex brp = l.lb / l.lt;

            // Reflection is lb/lt and transmission is 1/lt of the product; transmitted power is
            // scaled by Re(cos)·Re(n) of the outgoing medium over the incident one.
            var t = System.Numerics.Complex.One / l.lt;
            return (brp.Magnitude * brp.Magnitude, (t.Magnitude * t.Magnitude) * (cout.Real * noutfinal.Real) / (coin.Real * nin.Real));

        }
        /// <summary>
        /// 出射角求法
        /// </summary>
        /// <param name="wavelength"></param>
        /// <param name="theta"></param>
        /// <returns></returns>
        public Complex ThetaOut(float wavelength, double theta)
        {
            // Snell's law with a complex arcsine, so the angle is complex past the critical angle
            // or in absorbing media.
            return System.Numerics.Complex.Asin(MaterialIn[wavelength] * System.Math.Sin(theta) / MaterialOut[wavelength]);
        }
    }


}
