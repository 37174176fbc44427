/*
 * Turns a sketch relation into a coincidence constraint by taking its first two entities and
 * branching on their runtime types. Each entity is resolved through the context and cache, and the
 * relation's id is passed on to the constraint. The point is always handed over as the first
 * argument.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion;

public static partial class SwFrom
{
    [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_COINCIDENT)]
    static object? ReadCoincidentConstraint(object swObj, SketchContext context, EntityCache cache)
    {
        var (entities, id) = GetRelationInfo((SketchRelation)swObj);
        // Entities after the second are ignored.
        if (entities == null || entities.Length < 2) { return null; }

        var first = entities[0];
        var second = entities[1];

        // Check if both are points
        if (first is SketchPoint pt1 && second is SketchPoint pt2)
        {
            var p1 = GetCachedDesignObject(context, cache, pt1);
            var p2 = GetCachedDesignObject(context, cache, pt2);
            if (p1 != null && p2 != null)
            {
                return _design.CoincidentPointConstraint(first: p1, second: p2, id: id);
            }
        }

        // Check if point and segment
        else if (first is SketchPoint pt && second is SketchSegment seg)
        {
            var p = GetCachedDesignObject(context, cache, pt);
            var s = GetCachedDesignObject(context, cache, seg);
            if (p != null && s != null)
            {
                return _design.CoincidentCurveConstraint(first: p, second: s, id: id);
            }
        }

        // Check if segment and point
        else if (first is SketchSegment seg2 && second is SketchPoint pt3)
        {
            // Swapped so the point still goes first, as in the point-then-segment branch.
            var p = GetCachedDesignObject(context, cache, pt3);
            var s = GetCachedDesignObject(context, cache, seg2);
            if (p != null && s != null)
            {
                return _design.CoincidentCurveConstraint(first: p, second: s, id: id);
            }
        }

        // Reached for unmatched type pairs or when either lookup returned null.
        return null;
    }
}
