/*
 * A curve already tessellated into model-space points; closed curves do not repeat their first
 * point (Renderer draws them as a line loop), open ones as a line strip.
 */
using Fennetec.Addin.SW.Common;

namespace Fennetec.Addin.SW.Shadow
{
    public class TessellatedCurve
    {
        public Point[] Points { get; }
        public bool IsClosed { get; }
        /// <summary>
        /// Construction geometry draws stippled.
        /// </summary>
        public bool Construction { get; }

        public TessellatedCurve(Point[] points, bool isClosed, bool construction)
        {
            Points = points;
            IsClosed = isClosed;
            Construction = construction;
        }
    }
}
