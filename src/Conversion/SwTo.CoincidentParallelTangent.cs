/*
 * Turns incoming constraint objects into two-entity sketch relations. Each handler is tagged with
 * a SwTo type name, reads the first and second members of the incoming object, and passes them to
 * ConstrainTwo with a relation constant, the sketch context and the entity cache. The handlers
 * keep no state of their own.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion {
    public static partial class SwTo {
        #region Constraints
        /// <summary>
        /// The plain, curve and point coincident handlers differ only in their tag, and all three
        /// pass SG_COINCIDENT.
        /// </summary>
        [SwTo("CoincidentConstraint")]
        private static object CreateCoincidentConstraint(
            dynamic c, SketchContext ctx, EntityCache cache ) =>
                ConstrainTwo ( c.first, c.second, SG_COINCIDENT, ctx, cache );

        [SwTo("CoincidentCurveConstraint")]
        private static object CreateCoincidentCurveConstraint(
            dynamic c, SketchContext ctx, EntityCache cache ) =>
                ConstrainTwo ( c.first, c.second, SG_COINCIDENT, ctx, cache );

        [SwTo("CoincidentPointConstraint")]
        private static object CreateCoincidentPointConstraint(
            dynamic c, SketchContext ctx, EntityCache cache ) =>
                ConstrainTwo ( c.first, c.second, SG_COINCIDENT, ctx, cache );

        /// <summary>
        /// Because c is dynamic, first and second are bound at run time, so an input without either
        /// member fails when the handler runs, not at compile time.
        /// </summary>
        [SwTo("ParallelConstraint")]
        private static object CreateParallelConstraint(
            dynamic c, SketchContext ctx, EntityCache cache ) =>
                ConstrainTwo ( c.first, c.second, SG_PARALLEL, ctx, cache );

        [SwTo("PerpendicularConstraint")]
        private static object CreatePerpendicularConstraint(
            dynamic c, SketchContext ctx, EntityCache cache ) =>
                ConstrainTwo ( c.first, c.second, SG_PERPENDICULAR, ctx, cache );

        /// <summary>
        /// Tangent takes the same path as the other handlers and differs only in its constant.
        /// </summary>
        [SwTo("TangentConstraint")]
        private static object CreateTangentConstraint(
            dynamic c, SketchContext ctx, EntityCache cache ) =>
                ConstrainTwo ( c.first, c.second, SG_TANGENT, ctx, cache );
        #endregion
    }
}
