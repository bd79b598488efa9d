/*
 * A material's complex refractive index at a wavelength. OpticalMaterial and
 * OpticalMaterialModified implement it.
 */
namespace WeltaDor.SprModeling
{
    public interface IOpticalMaterial
    {
        System.Numerics.Complex this[float wavelength] { get; }
    }
}
