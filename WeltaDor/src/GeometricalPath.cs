/*
 * Plain value type describing a drawable shape between two image points; a byte-sized enum chooses
 * the kind of shape and defaults to a line.
 */
using OpenCvSharp;

namespace WeltaDor
{
    /// <summary>
    /// For illuatration objects.
    /// </summary>
    public struct GeometricalPath
    {
        public enum Type : byte
        {
            Line = 0x0,
            Arrow,
            Circle,
            Ellipse
        }
        public GeometricalPath(Point origin, Point target, Type type = Type.Line)
        {
            this.origin = origin;
            this.target = target;
            this.type = type;
        }
        public Point origin;
        public Point target;
        public Type type;
    }
}
