/*
 * Converts sketch geometry into objects of a Python design model. ReadSpline turns a spline's
 * points into control objects through SwRegistry and registers the new spline in the cache.
 * ReadSmoothPair and ApplyFixedProperties then find design objects through GetCachedDesignObject,
 * so the entities they refer to must already be converted. Python calls in those two methods run
 * while holding the GIL. The relation kinds tagged on SkipRelation yield no object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Python.Runtime;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Contains all SolidWorks to Python conversion methods.
    /// Methods are tagged with SwFromAttribute to indicate what SolidWorks object types they handle.
    /// </summary>
    public static partial class SwFrom
    {
        [SwFrom(typeof(SketchSpline))]
        private static dynamic? ReadSpline(dynamic obj, SketchContext context, EntityCache cache)
        {
            var seg = obj as SketchSegment;
            var spline = obj as SketchSpline;

            // The object must cast to both segment and spline; otherwise it returns null and
            // nothing is cached.
            if (spline == null || seg == null)
                return null;

            var id = GetId(context.Doc, seg);
            var isConstruction = seg.ConstructionGeometry;

            // Get control points
            var points = spline.GetPoints2() as object[];

            if (points == null || points.Length == 0)
            {
                Log.Debug($"Spline {id} has no points, skipping");
                return null;
            }

            var controls = new PyList();
            // Entries that are not SketchPoints are dropped without notice.
            foreach (var point in points)
            {
                if (point is SketchPoint swPoint)
                {
                    // Each point goes through the general registry conversion with the same
                    // context and cache.
                    var pyPoint = SwRegistry.FromSw(swPoint, context, cache);
                    dynamic control = _design.SplineControl(point: pyPoint);
                    controls.Append((PyObject)control);
                }
            }

            // This counts converted controls, not raw points: three raw points with one non-point
            // give two controls, and the spline is kept.
            if (controls.Length() < 2)
            {
                Log.Debug($"Spline {id} has fewer than 2 points, skipping");
                return null;
            }

            var pySpline = _design.FittedSpline(
                controls: controls,
                id: id,
                construction: isConstruction);

            // Registering under the segment lets later lookups by that segment, such as for smooth
            // constraints, find this spline.
            cache.Register(seg, id, pySpline);

            return pySpline;
        }

        private static dynamic? ReadSmoothPair(SketchContext context, EntityCache cache, object seg1, object seg2, bool isG3, int index)
        {
            var obj1 = GetCachedDesignObject(context, cache, seg1);
            var obj2 = GetCachedDesignObject(context, cache, seg2);

            if (obj1 == null || obj2 == null)
            {
                Log.Debug("Could not find design objects for smooth constraint splines");
                return null;
            }

            // The id comes only from the caller's index, so index 3 gives "smooth_3".
            var smoothId = $"smooth_{index}";
            dynamic result;
            using (Py.GIL())
            {
                // When isG3 is false the constraint is G2.
                result = _design.SmoothConstraint(
                    id: smoothId,
                    first: obj1,
                    second: obj2,
                    smooth_type: isG3 ? _design.SmoothType.G3 : _design.SmoothType.G2);
            }

            return result;
        }

        private static void ApplyFixedProperties(SketchContext context, EntityCache cache, HashSet<object> fixedEntities)
        {
            // With an empty set it returns at once and the set stays unchanged.
            if (fixedEntities.Count == 0)
                return;

            int applied = 0;
            using (Py.GIL())
            {
                foreach (var swEnt in fixedEntities)
                {
                    var pyObj = GetCachedDesignObject(context, cache, swEnt);
                    if (pyObj != null)
                    {
                        // Each assignment is guarded on its own, so one failure does not stop the
                        // other entities.
                        try
                        {
                            // The @ prefix is needed because fixed is a C# keyword.
                            pyObj.@fixed = true;
                            applied++;
                        }
                        catch (Exception ex)
                        {
                            Log.Debug($"Could not set fixed property: {ex.Message}");
                        }
                    }
                }
            }

            if (applied > 0)
                Log.Debug($"Applied fixed property to {applied} entities");

            // The set is cleared even for entities that had no cached object, so those are not
            // retried.
            fixedEntities.Clear();
        }

        private static (object[] entities, string id) GetRelationInfo(SketchRelation relation)
        {
            var entities = relation.GetDefinitionEntities2() as object[];
            // The id joins the relation type and the hash code as eight hex digits, e.g. type 5
            // with hash 255 gives "constraint_5_000000FF".
            var relationId = $"constraint_{relation.GetRelationType()}_{relation.GetHashCode():X8}";
            return (entities, relationId);
        }

        /// <summary>
        /// The relation type codes listed here route to this handler, which returns null, so no
        /// design object is produced for them.
        /// </summary>
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_FIXED)]
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_DISTANCE)]
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_PATTERNED)]
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_SKETCHOFFSET)]
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_EQUALCURVATURE)]
        [SwFrom(typeof(SketchRelation), SwConstants.CONSTRAINT_EQUALCURV3DALIGN)]
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_SMOOTH)]
        private static dynamic? SkipRelation(dynamic swObj, SketchContext context, EntityCache cache)
        {
            return null;
        }
    }
}
