/*
 * Converts an encoder reading into light angles. PositionTransform offsets the reading from a
 * fixed length, solves a quadratic in x from fixed lengths, and returns atan(sqrt(notw² − x²)/x),
 * the angle whose cosine is x/notw. PositionTransformFilmAngle refracts that angle through the
 * prism into the glass.
 */
namespace WeltaDor.SprModeling
{
    using System;

    public static class ArmPositionToLightAngle
    {
        /// <summary>
        /// 从编码器转换到光与水平面的角度(弧度)
        /// </summary>
        /// <param name="armPos">编码器的角度(弧度)</param>
        /// <returns></returns>
        public static double PositionTransform(double armPos)
        {
            double notw = 150.84d;
            double noutw = 51d;
            double myh = 211.03d - armPos;
            int mohouleg = 127;

            double notwsquare = notw * notw;
            double noutwsquare = noutw * noutw;
            double myhsquare = myh * myh;
            int mohoulegsquare = mohouleg * mohouleg;

            double mow = notwsquare - noutwsquare - myhsquare + mohoulegsquare;
            // Negative when the geometry has no solution, which makes Math.Sqrt and the result
            // NaN.
            double fwsq = (4 * notwsquare * mohoulegsquare - mow * mow) * myhsquare;
            double x = Math.Sqrt(fwsq) + noutw * (notwsquare + noutwsquare + myhsquare - mohoulegsquare);

            x /= 2 * (noutwsquare + myhsquare);

            return Math.Atan(Math.Sqrt(notwsquare - (x * x)) / x);
        }

        public static double PositionTransformFilmAngle(double armPos, double installAngle= 0)
        {
            // installAngle is added to the encoder reading before the transform, not to the
            // resulting angle. The angle is then offset by R_CT2 and refracted into index 1.72,
            // and finally, relative to PRISM_ANGLE, refracted from 1.72 into 1.51.
            const double R_CT2 = 0.5235987755982988;
            const double PRISM_ANGLE = 1.0471975511965976;

            //棱镜出射角
            double
                th11 = Math.Asin((Math.Sin(PositionTransform(armPos + installAngle) - R_CT2) /
                                  1.72));

            //进入玻璃的角度
            return Math.Asin(Math.Sin(PRISM_ANGLE - th11) * 1.72 / 1.51);
        }
    }
}
