/*
 * An RGBA colour on the 0 to 1 float scale glColor4f takes, and the shared default shadow colours.
 */
namespace Fennetec.Addin.SW.Shadow
{
    public readonly struct Color
    {
        public readonly float R;
        public readonly float G;
        public readonly float B;
        public readonly float A;

        public Color(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }
    }

    public static class ShadowColors
    {
        /// <summary>
        /// Highlighted shadow geometry without a style colour.
        /// </summary>
        public static readonly Color Primary = new Color(1f, 0f, 0f, 0.8f);

        /// <summary>
        /// Unhighlighted shadow geometry (id-less and changed entities).
        /// </summary>
        public static readonly Color Secondary = new Color(0.5f, 0.5f, 0.5f, 0.6f);
    }
}
