/*
 * Turns SolidWorks midpoint and equal-length sketch relations into constraints built through the
 * dynamic _design object, returning null when no constraint can be made. The midpoint reader takes
 * the relation's references and id, accepts a segment and a point in either order, and looks up
 * the already converted counterparts of both. The equal-length reader hands its work to
 * ReadTwoCurveConstraint.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Reads SolidWorks sketch entities and constraints and creates corresponding
    /// design model objects via the dynamic _design object.
    /// </summary>
    public static partial class SwFrom
    {
        #region Midpoint and equal constraints

        /// <summary>
        /// Reads a midpoint relation between a segment and a point,
        /// whichever order the references come in.
        /// </summary>
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_ATMIDDLE)]
        private static object ReadMidpointConstraint(object swObj, SketchContext context, EntityCache cache)
        {
            var rel = (SketchRelation)swObj;
            var (refs, id) = GetRelationInfo(rel);

            // References beyond the first two are ignored.
            if (refs == null || refs.Length < 2)
                return null;

            // In SW midpoint relations, the reference pattern varies:
            // reference[0] could be segment and reference[1] could be point, or vice versa.
            // We check both orderings.

            if (refs[0] is SketchSegment seg1 && refs[1] is SketchPoint pt1)
            {
                // A null from either lookup means no constraint is created.
                var dSeg = GetCachedDesignObject(context, cache, seg1);
                var dPt = GetCachedDesignObject(context, cache, pt1);
                // The segment always goes in as first and the point as second, whatever order
                // SolidWorks used.
                if (dSeg != null && dPt != null)
                    return _design.MidpointConstraint(first: dSeg, second: dPt, id: id);
                return null;
            }

            // This is the reversed ordering; the arguments are swapped back so MidpointConstraint
            // sees the same order as above.
            if (refs[0] is SketchPoint pt2 && refs[1] is SketchSegment seg2)
            {
                var dSeg = GetCachedDesignObject(context, cache, seg2);
                var dPt = GetCachedDesignObject(context, cache, pt2);
                if (dSeg != null && dPt != null)
                    return _design.MidpointConstraint(first: dSeg, second: dPt, id: id);
            }

            // Reached for two points, two segments or a failed lookup in the reversed
            // case.
            return null;
        }

        /// <summary>
        /// Passes SketchSegment as the type and a lambda that builds the EqualConstraint from the
        /// two converted objects and the id.
        /// </summary>
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_SAMELENGTH)]
        private static object ReadEqualConstraint(object swObj, SketchContext context, EntityCache cache)
            => ReadTwoCurveConstraint<SketchSegment>(swObj, context, cache,
                (c1, c2, id) => _design.EqualConstraint(first: c1, second: c2, id: id));

        #endregion
    }
}
