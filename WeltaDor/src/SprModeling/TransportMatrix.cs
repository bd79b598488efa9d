/*
 * A 2x2 complex matrix stored row by row in lt, rt, lb and rb, which M11 to M22 expose read-only.
 * GetDynamicMatrix builds one layer's matrix from the material's refractive index at a wavelength
 * and a complex cosine of the angle, for p or s polarisation. Such matrices are combined by
 * multiplication and Inverse.
 */
using System.Numerics;

namespace WeltaDor.SprModeling;

public class TransportMatrix
{
    public Complex lt;
    public Complex rt;
    public Complex lb;
    public Complex rb;
    /// <summary>
    /// Identity matrix: multiplying any matrix by it returns equal entries.
    /// </summary>
    public static readonly TransportMatrix Void = new TransportMatrix { lt = new Complex(1, 0), rb = new Complex(1, 0), rt = new Complex(0, 0), lb = new Complex(0, 0) };

    public static TransportMatrix GetDynamicMatrix(IOpticalMaterial material, float wavelength, Complex cosTheta, bool polariseP)
    {
        var n = material[wavelength];
        // p-polarisation gives rows [cos, cos; n, -n]; s-polarisation gives [1, 1; n·cos, -n·cos].
        if (polariseP)
        {
            return new TransportMatrix
            {
                lt = cosTheta,
                rt = cosTheta,
                lb = n,
                rb = -n,
            };
        }

        return new TransportMatrix
        {
            lt = 1,
            rt = 1,
            lb = n * cosTheta,
            rb = -n * cosTheta,
        };
    }

    public Complex M11 => lt;
    public Complex M12 => rt;
    public Complex M21 => lb;
    public Complex M22 => rb;

    public TransportMatrix Inverse()
    {
        // When det is zero the complex divisions yield non-finite entries instead of an exception;
        // for Void, det = 1 and the inverse is Void again.
        Complex det = lt * rb - rt * lb;
        return new TransportMatrix { lt = rb / det, rb = lt / det, lb = -lb / det, rt = -rt / det };
    }

    public static TransportMatrix operator *(TransportMatrix l, TransportMatrix r)
    {
        // Row-by-column product; l * r and r * l generally differ, so the order of factors
        // matters.
        return new TransportMatrix { lt = l.lt * r.lt + l.rt * r.lb, lb = l.lb * r.lt + l.rb * r.lb, rt = l.lt * r.rt + l.rt * r.rb, rb = l.lb * r.rt + l.rb * r.rb };
    }

    public override string ToString()
    {
        // A negative imaginary part prints as "+-", for example "1.0000+-0.5000i".
        return $"{lt.Real:F4}+{lt.Imaginary:F4}i,{rt.Real:F4}+{rt.Imaginary:F4}i,\n{lb.Real:F4}+{lb.Imaginary:F4}i,{rb.Real:F4}+{rb.Imaginary:F4}i";
    }
}
