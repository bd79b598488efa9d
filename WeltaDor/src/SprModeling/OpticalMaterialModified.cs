/*
 * Wraps another material and shifts its index: the indexer returns the base material's complex
 * index with Modification added to the real part, read on every call so changes take effect at
 * once.
 */
namespace WeltaDor.SprModeling
{
    /// <summary>
    /// 修改一个光学材质的折射率
    /// </summary>
    public class OpticalMaterialModified : IOpticalMaterial
    {
        private IOpticalMaterial baseMaterial;
        /// <summary>
        /// 给实数部分加的改变
        /// </summary>
        public float Modification { get; set; } = 0.0f;

        public System.Numerics.Complex this[float waveLength] => baseMaterial[waveLength] + Modification;

        /// <summary>
        /// 构成新光学材质
        /// </summary>
        /// <param name="bm"></param>
        public OpticalMaterialModified(IOpticalMaterial bm) { baseMaterial = bm; }
    }
}
