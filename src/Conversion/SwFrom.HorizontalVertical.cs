/*
 * Turns a SketchRelation with a horizontal or vertical constraint code into the matching design
 * constraint, selected through the SwFrom attribute keyed by relation type and code. Each reader
 * gets the relation's entity list and id, then looks up the design counterpart of each entity
 * through the shared context and cache. A line as the first entity gives a line constraint, and
 * two leading points give a points constraint. Any other entity shape, or a null lookup, yields
 * null.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Core;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwFrom
    {
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_HORIZONTAL)]
        private static dynamic? ReadHorizontalConstraint(object swObj, SketchContext context, EntityCache cache)
        {
            (object[] entities, string id) info = GetRelationInfo((SketchRelation)swObj);
            // A null or empty entity list leaves nothing to constrain, so it returns before
            // indexing.
            if (info.entities == null || info.entities.Length < 1) return null;
            var first = info.entities[0];

            // A line takes precedence, so a line followed by a point still gives a line
            // constraint.
            if (first is SketchLine line)
            {
                var targetDesignLine = GetCachedDesignObject(context, cache, line);
                if (targetDesignLine != null)
                    return _design.HorizontalConstraint(line: targetDesignLine, id: info.id);
            }
            else if (info.entities.Length >= 2 && first is SketchPoint p1 && info.entities[1] is SketchPoint p2)
            {
                // Both points must resolve, or the relation is skipped.
                var d1 = GetCachedDesignObject(context, cache, p1);
                var d2 = GetCachedDesignObject(context, cache, p2);
                
                if (d1 != null && d2 != null)
                {
                    return _design.HorizontalPointsConstraint(first: d1, second: d2, id: info.id);
                }
            }
            // Reached for a lone point, or for a point followed by a line.
            return null;
        }

        /// <summary>
        /// Same flow as the horizontal reader, using the vertical code and vertical constraint
        /// calls.
        /// </summary>
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_VERTICAL)]
        private static dynamic? ReadVerticalConstraint(object swObj, SketchContext context, EntityCache cache)
        {
            (object[] entities, string id) info = GetRelationInfo((SketchRelation)swObj);
            if (info.entities == null || info.entities.Length < 1) return null;
            var first = info.entities[0];

            if (first is SketchLine line)
            {
                var targetDesignLine = GetCachedDesignObject(context, cache, line);
                if (targetDesignLine != null)
                    return _design.VerticalConstraint(line: targetDesignLine, id: info.id);
            }
            else if (info.entities.Length >= 2 && first is SketchPoint p1 && info.entities[1] is SketchPoint p2)
            {
                var d1 = GetCachedDesignObject(context, cache, p1);
                var d2 = GetCachedDesignObject(context, cache, p2);

                if (d1 != null && d2 != null)
                {
                    return _design.VerticalPointsConstraint(first: d1, second: d2, id: info.id);
                }
            }
            return null;
        }
    }
}
