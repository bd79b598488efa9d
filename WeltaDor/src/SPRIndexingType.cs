/*
 * How an index into an SPR polynomial is read: as the angle compression ratio itself (the
 * polynomial's abscissa), as an angle in radians or degrees (its cosine is used), or as an arm
 * position (interpolated in the compression-ratio reference table, ten entries per unit).
 */
namespace WeltaDor
{
    public enum SPRIndexingType
    {
        AngleCompressionRatio = 0,
        ArchAngle,
        DegreeAngle,
        ArmPosition,
    }
}
