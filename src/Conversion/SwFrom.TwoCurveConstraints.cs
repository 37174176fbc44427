/*
 * Converts a two-curve sketch relation into a design constraint object. Each reader, registered
 * through its SwFrom attribute, passes the relation to ReadTwoCurveConstraint with the member type
 * it accepts and a factory for its constraint. The shared reader takes the relation's members and
 * id and requires the first two members to be of that type. It then looks up a design object for
 * each member and hands both, plus the id, to the factory. Any failed step yields null instead of
 * a constraint.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// A collection of static methods for converting SolidWorks objects to Python design objects.
    /// </summary>
    public static partial class SwFrom
    {
        /// <summary>
        /// Reads a constraint between two curves (tangent, parallel, concentric, perpendicular).
        /// </summary>
        private static object ReadTwoCurveConstraint<T>(object swObj, SketchContext context, EntityCache cache, Func<object, object, string, object> create) where T : class
        {
            var (members, id) = GetRelationInfo((SketchRelation)swObj);
            // A relation with fewer than two members cannot form a pair. Any members beyond the
            // second are ignored.
            if (members == null || members.Length < 2) return null;

            // Validate that the relation is between the expected types
            if (members[0] is T m1 && members[1] is T m2)
            {
                // Both members resolve through the same context and cache, so they should map to
                // design objects already built for those curves.
                dynamic d1 = GetCachedDesignObject(context, cache, m1);
                dynamic d2 = GetCachedDesignObject(context, cache, m2);

                // If either curve has no design object, the relation is dropped with null rather
                // than building a half-linked constraint.
                if (d1 != null && d2 != null)
                {
                    return create(d1, d2, id);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a TangentConstraint: "TangentConstraint(first: Line|Arc, second: Line|Arc|Circle)"
        /// </summary>
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_TANGENT)]
        private static object ReadTangentConstraint(object swObj, SketchContext context, EntityCache cache)
        {
            // SketchSegment admits any segment kind, so lines, arcs and circles all pass the type
            // check here.
            return ReadTwoCurveConstraint<SketchSegment>(swObj, context, cache,
                (c1, c2, id) => _design.TangentConstraint(first: c1, second: c2, id: id));
        }

        /// <summary>
        /// Reads a ParallelConstraint: "ParallelConstraint(first: Line, second: Line)"
        /// </summary>
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_PARALLEL)]
        private static object ReadParallelConstraint(object swObj, SketchContext context, EntityCache cache)
        {
            // SketchLine restricts both members to lines. A relation involving an arc fails the
            // type test and returns null.
            return ReadTwoCurveConstraint<SketchLine>(swObj, context, cache,
                (c1, c2, id) => _design.ParallelConstraint(first: c1, second: c2, id: id));
        }

        /// <summary>
        /// Reads a ConcentricConstraint: "ConcentricConstraint(first: Arc|Circle, second: Arc|Circle)"
        /// </summary>
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_CONCENTRIC)]
        private static object ReadConcentricConstraint(object swObj, SketchContext context, EntityCache cache)
        {
            // As with tangent, the SketchSegment check accepts any segment kind.
            return ReadTwoCurveConstraint<SketchSegment>(swObj, context, cache,
                (c1, c2, id) => _design.ConcentricConstraint(first: c1, second: c2, id: id));
        }

        /// <summary>
        /// Reads a PerpendicularConstraint: "PerpendicularConstraint(first: Line, second: Line)"
        /// </summary>
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_PERPENDICULAR)]
        private static object ReadPerpendicularConstraint(object swObj, SketchContext context, EntityCache cache)
        {
            // Both members must be SketchLine, as for parallel.
            return ReadTwoCurveConstraint<SketchLine>(swObj, context, cache,
                (c1, c2, id) => _design.PerpendicularConstraint(first: c1, second: c2, id: id));
        }
    }
}
