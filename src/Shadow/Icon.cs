/*
 * A PNG icon to draw at a model-space anchor point with the given opacity (0 to 1).
 */
namespace Fennetec.Addin.SW.Shadow
{
    public class Icon
    {
        public string FilePath { get; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public float Opacity { get; }

        public Icon(string filePath, double x, double y, double z, float opacity)
        {
            FilePath = filePath;
            X = x;
            Y = y;
            Z = z;
            Opacity = opacity;
        }
    }
}
