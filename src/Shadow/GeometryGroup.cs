/*
 * Plain shadow preview geometry handed from Calculator to Renderer: a GeometryGroup holds lines,
 * tessellated curves, points and icons that draw in one colour, and an optional explicit Color
 * that wins over the ShouldHighlight choice between ShadowColors.Primary and Secondary.
 */
using System.Collections.Generic;
using Fennetec.Addin.SW.Common;

namespace Fennetec.Addin.SW.Shadow
{
    public class GeometryGroup
    {
        /// <summary>
        /// Picks ShadowColors.Primary (true) or Secondary (false) when Color is null.
        /// </summary>
        public bool ShouldHighlight { get; set; }

        /// <summary>
        /// Explicit colour of the group, e.g. from an action's highlight style; null uses the
        /// ShouldHighlight default.
        /// </summary>
        public Color? Color { get; set; }

        public List<Line> Lines { get; } = new List<Line>();
        public List<TessellatedCurve> Curves { get; } = new List<TessellatedCurve>();
        public List<Point> Points { get; } = new List<Point>();
        public List<Icon> Icons { get; } = new List<Icon>();

        /// <summary>
        /// True when the group holds any line, curve, point or icon.
        /// </summary>
        public bool HasDrawable => Lines.Count > 0 || Curves.Count > 0 || Points.Count > 0 || Icons.Count > 0;
    }
}
