/*
 * A 3D point of plain doubles, shared by the shadow calculator, the renderer and the
 * under-defined point reader. It carries no unit of its own: each producer says which space its
 * coordinates are in (sketch metres, model space).
 */
namespace Fennetec.Addin.SW.Common
{
    /// <summary>
    /// An immutable 3D point.
    /// </summary>
    public readonly struct Point
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
