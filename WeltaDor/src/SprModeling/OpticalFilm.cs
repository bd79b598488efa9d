/*
 * Represents one film in a stack: its material, its thickness and the matrices for light crossing
 * it. PropagationMatrix builds the diagonal phase matrix that OpticalComplex.LightPass uses. delta
 * and Transport build a characteristic-matrix form relative to a reference medium. Thickness and
 * wavelength must share a unit because both enter as n·d/λ.
 */
using System;
using System.Numerics;

namespace WeltaDor.SprModeling
{
    /// <summary>
    /// 薄膜
    /// </summary>
    public class OpticalFilm
    {
        /// <summary>
        /// 物质
        /// </summary>
        public IOpticalMaterial Material { get; private set; }

        /// <summary>
        /// 厚度
        /// </summary>
        private float thickness;

        /// <summary>
        /// 厚度
        /// </summary>
        public float Thickness
        {
            get => thickness;
            set
            {
                thickness = value;
                // Subscribers receive the new value; the constructor writes the field directly, so
                // no event is raised on creation.
                ThicknessChanged?.Invoke(this,thickness);
            }
        }
        /// <summary>
        /// 光速
        /// </summary>
        public const float LightSpeed = 299792450;
        /// <summary>
        /// 光速 单位纳米
        /// </summary>
        public const float LightSpeedNanoMeter = 2.9979246e+17f;

        public event Action<OpticalFilm, float> ThicknessChanged;

        private readonly System.Numerics.Complex ComplexPi = new System.Numerics.Complex(Math.PI, 0);
        /// <summary>
        /// 创建薄膜
        /// </summary>
        /// <param name="material">薄膜材质</param>
        /// <param name="thickness">厚度</param>
        public OpticalFilm(IOpticalMaterial material, float thickness)
        {
            Material = material;
            this.thickness = thickness;
        }

        /// <summary>
        /// 传播到达后表面的矩阵
        /// </summary>
        /// <param name="wavelength">波长</param>
        /// <param name="cosTheta">入射角度的余弦值</param>
        /// <returns></returns>
        public TransportMatrix PropagationMatrix(float wavelength, Complex cosTheta)
        {
            Complex n = Material[wavelength];

            // Phase i·2π·n·cosθ·d/λ; the diagonal entries are exp(+phase) and exp(−phase) and the
            // off-diagonal entries are zero, so the film only shifts phase.
            var exponentPositive = (Complex.ImaginaryOne * 2 * Math.PI * n * cosTheta / wavelength) * Thickness;

            return new TransportMatrix()
            {

                lt = Complex.Exp(exponentPositive),
                rb = Complex.Exp(-(exponentPositive)),
                lb = 0,
                rt = 0,
            };
        }
        /// <summary>
        /// 计算角度
        /// </summary>
        /// <param name="wavelength">波长(单位纳米)</param>
        /// <param name="theta">光入射角 单位弧度</param>
        /// <param name="referenceMaterial">参考材质</param>
        /// <returns></returns>
        public Complex delta(float wavelength, Complex theta, IOpticalMaterial referenceMaterial)
        {
            // Snell's law relative to referenceMaterial gives the sine inside the film; rt is the
            // matching cosine, and the phase is π·n·d·cos/λ.
            var rs = Complex.Sin(theta) * referenceMaterial[wavelength] / Material[wavelength];
            var rt = Complex.Sqrt(1 - rs * rs);
            return ComplexPi * Material[wavelength] * Thickness * rt / wavelength;
        }
        /// <summary>
        /// 本膜对波长的传输矩阵
        /// </summary>
        /// <param name="wavelength"></param>
        /// <param name="theta"></param>
        /// <returns></returns>
        public TransportMatrix Transport(float wavelength, float theta, IOpticalMaterial referenceMaterial)
        {
            Complex d = delta(wavelength, theta, referenceMaterial);
            TransportMatrix tm = new TransportMatrix();
            // Diagonal entries cos(d) and off-diagonal entries i·sin(d)·n and i·sin(d)/n; the float
            // angle is widened to Complex for delta.
            tm.lt = Complex.Cos(d);
            tm.rb = Complex.Cos(d);
            tm.rt = Complex.Sin(d) * Complex.ImaginaryOne * Material[wavelength];
            tm.lb = Complex.Sin(d) * Complex.ImaginaryOne / Material[wavelength];
            return tm;
        }
    }
}
