/*
 * Maps each named constraint type from the external model to a native sketch relation. Most
 * handlers pass two entities and a relation constant to ConstrainTwo, while symmetry converts
 * three entities itself through SwRegistry.ToSw and hands them to SelectAndConstrain.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwTo
    {
        [SwTo("ConcentricConstraint")]
        private static object CreateConcentricConstraint(dynamic c,
            SketchContext ctx, EntityCache cache)
            => ConstrainTwo(c.first, c.second, SG_CONCENTRIC, ctx, cache);

        [SwTo("EqualConstraint")]
        private static object CreateEqualConstraint(dynamic c,
            SketchContext ctx, EntityCache cache)
            => ConstrainTwo(c.first, c.second, SG_SAMELENGTH, ctx, cache);

        [SwTo("CollinearConstraint")]
        private static object CreateCollinearConstraint(dynamic c,
            SketchContext ctx, EntityCache cache)
            => ConstrainTwo(c.first, c.second, SG_COLINEAR, ctx, cache);

        /// <summary>
        /// Unlike the other two-entity handlers, this one passes c.second before c.first, so
        /// ConstrainTwo receives the entities in reverse order.
        /// </summary>
        [SwTo("MidpointConstraint")]
        private static object CreateMidpointConstraint(dynamic c,
            SketchContext ctx, EntityCache cache)
            => ConstrainTwo(c.second, c.first, SG_MIDPOINT, ctx, cache);

        [SwTo("SymmetryConstraint")]
        private static object CreateSymmetryConstraint(dynamic c,
            SketchContext ctx, EntityCache cache)
        {
            var first = SwRegistry.ToSw(c.first, ctx, cache);
            var second = SwRegistry.ToSw(c.second, ctx, cache);
            // The symmetry line is converted last and placed third in the array, after the two
            // entities being mirrored.
            var symmetryLine = SwRegistry.ToSw(c.symmetry_line, ctx, cache);
            return SelectAndConstrain(new object[] { first, second, symmetryLine }, SG_SYMMETRIC, ctx);
        }
    }
}
