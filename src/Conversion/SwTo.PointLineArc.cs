/*
 * Turns dynamic Python geometry objects into sketch entities through the sketch manager; the SwTo
 * attribute on each handler names the kind of geometry it converts. Each handler holds the GIL
 * throughout, converts its coordinates with PointToMeters, creates the entity, and returns null at
 * once if creation fails. Lines and arcs then pass getters for their sketch points, with the
 * matching Python point, to BindPoint. Every entity that is created is registered in the cache
 * under its Python id.
 */
using System;
using Python.Runtime;
using Fennetec.Addin.SW.Python;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Converts Python geometry objects to SW sketch entities.
    /// All coordinate values arrive in millimeters from Python.
    /// SW API always expects coordinates in meters (base unit).
    /// </summary>
    public static partial class SwTo
    {
        /// <summary>
        /// Converts Python point to SW sketch point.
        /// Python: {id: "1", x: 0.0, y: 0.0, z: 0.0}
        /// SW:   SketchPoint via SketchManager.CreatePoint()
        /// </summary>
        [SwTo("Point")]
        private static object CreatePoint(dynamic point, SketchContext context, EntityCache cache)
        {
            // The GIL stays held for the whole method because the dynamic reads (point.x,
            // point.id) call into the Python runtime.
            using (Py.GIL())
            {
                // COORDINATE CONVERSION: Python millimeters → SW meters
                var (x, y, z) = PointToMeters((object)point);

                // SW API: CreatePoint(x, y, z) -- all in meters
                var swPoint = context.SketchManager.CreatePoint(x, y, z);

                // A failed creation is not registered, but null is still returned to the caller.
                if (swPoint != null)
                {
                    // Cache mapping: Python ID → SW SketchPoint
                    string pyId = point.id;
                    cache.Register(swPoint, pyId, point);
                }

                return swPoint;
            }
        }

        /// <summary>
        /// Converts Python line to SW sketch line.
        /// Python: {id: "2", start: {...}, end: {...}, centerline: false, construction: false}
        /// SW:   SketchLine with SketchPoint endpoints bound to sketch
        /// </summary>
        [SwTo("Line")]
        private static object CreateLine(dynamic line, SketchContext context, EntityCache cache)
        {
            using (Py.GIL())
            {
                var start = PointToMeters((object)line.start);
                var end = PointToMeters((object)line.end);

                // The object is cast to PyObject because the dynamic binder cannot resolve
                // GetAttrBool on the dynamic line.
                bool isCenterline = ((PyObject)line).GetAttrBool("centerline");
                bool isConstruction = ((PyObject)line).GetAttrBool("construction");

                object swLine;
                // The centerline flag wins: a line marked both centerline and construction becomes
                // a plain centerline.
                if (isCenterline)
                {
                    swLine = context.SketchManager.CreateCenterLine(
                        start.x, start.y, start.z,
                        end.x, end.y, end.z);
                }
                else
                {
                    swLine = context.SketchManager.CreateLine(
                                start.x, start.y, start.z,
                                end.x, end.y, end.z);
                }

                if (swLine == null)
                    return null;

                // Only non-centerline segments get construction styling, so centerline:true with
                // construction:true leaves the centerline unchanged.
                if (swLine is SketchSegment seg && !isCenterline)
                {
                    if (isConstruction)
                    {
                        seg.ConstructionGeometry = true;
                        seg.Style = (int)swLineStyles_e.swLineCENTER;
                    }
                }

                // For SketchLine, bind endpoints to sketch points in cache
                if (swLine is SketchLine sketchLine)
                {
                    // The endpoint is passed as a getter rather than fetched here, so BindPoint
                    // controls whether and when it is read.
                    Func<SketchPoint> startPoint = () => sketchLine.GetStartPoint2() as SketchPoint;
                    BindPoint(startPoint, line.start, context, cache);
                    Func<SketchPoint> endPoint = () => sketchLine.GetEndPoint2() as SketchPoint;
                    BindPoint(endPoint, line.end, context, cache);
                }

                // Cache the line itself
                string pyId = line.id;
                // The line is registered after its endpoints are bound, and under its own Python
                // id rather than any endpoint's.
                cache.Register(swLine, pyId, line);
                return swLine;
            }
        }

        /// <summary>
        /// Converts Python arc to SW sketch arc.
        /// Python: {id: "3", center: {...}, start: {...}, end: {...}}
        /// SW:   SketchArc with center and two endpoints bound to sketch.
        /// Uses three-point arc: center + start + end via SketchManager.CreateArc.
        /// </summary>
        [SwTo("Arc")]
        private static object CreateArc(dynamic arc, SketchContext context, EntityCache cache)
        {
            using (Py.GIL())
            {
                var center = PointToMeters((object)arc.center);
                var start = PointToMeters((object)arc.start);
                var end = PointToMeters((object)arc.end);

                // The final argument is the SOLIDWORKS direction, which sweeps the arc
                // counterclockwise from start to end around the centre.
                SketchSegment seg = context.SketchManager.CreateArc(
                    center.x, center.y, center.z,
                    start.x, start.y, start.z,
                    end.x, end.y, end.z,
                    SwConstants.ROTATION_DIR_CCW
                );

                // When creation fails, the construction setting, point binding and registration
                // are all skipped.
                if (seg == null)
                    return null;

                // Unlike CreateLine, which sets the construction flag and style inline, the arc
                // leaves this to the SetConstruction helper.
                SetConstruction(seg, arc);

                // Bind points to cache
                if (seg is SketchArc sketchArc)
                {
                    // The centre is bound as well as both ends, so an arc makes three BindPoint
                    // calls where a line makes two.
                    Func<SketchPoint> centerPoint = () => sketchArc.GetCenterPoint2() as SketchPoint;
                    BindPoint(centerPoint, arc.center, context, cache);
                    Func<SketchPoint> startPoint = () => sketchArc.GetStartPoint2() as SketchPoint;
                    BindPoint(startPoint, arc.start, context, cache);
                    Func<SketchPoint> endPoint = () => sketchArc.GetEndPoint2() as SketchPoint;
                    BindPoint(endPoint, arc.end, context, cache);
                }

                // Cache the arc segment itself
                string pyId = arc.id;
                // The arc is registered only after all three of its points have been bound.
                cache.Register(seg, pyId, arc);
                return seg;
            }
        }

    }
}
