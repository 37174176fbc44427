/*
 * A straight 3D segment from (X1, Y1, Z1) to (X2, Y2, Z2), as drawn by the shadow renderer.
 * Construction lines are drawn dashed.
 */
namespace Fennetec.Addin.SW.Common
{
    /// <summary>
    /// An immutable 3D line segment with a construction flag.
    /// </summary>
    public readonly struct Line
    {
        public double X1 { get; }
        public double Y1 { get; }
        public double Z1 { get; }
        public double X2 { get; }
        public double Y2 { get; }
        public double Z2 { get; }

        /// <summary>True for construction geometry, which the renderer stipples.</summary>
        public bool Construction { get; }

        public Line(double x1, double y1, double z1, double x2, double y2, double z2, bool construction = false)
        {
            X1 = x1;
            Y1 = y1;
            Z1 = z1;
            X2 = x2;
            Y2 = y2;
            Z2 = z2;
            Construction = construction;
        }

        public override string ToString() => $"({X1}, {Y1}, {Z1}) - ({X2}, {Y2}, {Z2})";
    }
}
