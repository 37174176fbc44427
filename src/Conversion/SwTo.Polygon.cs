/*
 * Builds a regular polygon in the active sketch from a scripted polygon constraint, returning
 * false when it has fewer than three points or the sketch returns no segments. Center and first
 * point are converted to meters, and the point count sets the side count. The returned segments
 * are matched by index to the constraint's lines, and each segment and its end points go into the
 * shared cache. The sketch point lying at the center is then found by tolerance and registered
 * once.
 */
using System;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Converts Python constraints to SolidWorks sketch entities
    /// </summary>
    public static partial class SwTo
    {
        // ==================== Polygon ====================

        [SwTo("PolygonConstraint")]
        static dynamic CreatePolygonConstraint(dynamic constraint, SketchContext context, EntityCache cache)
        {

            // The lock must stay held for every read of constraint, including the reads after
            // CreatePolygon.
            using (Py.GIL())
            {
                (double x, double y, double z) center = PointToMeters((object)constraint.center);

                var pts = constraint.points as PyObject;
                // Only pts[0] is read for geometry; it fixes the polygon's size and rotation, and
                // the remaining points only add to the count.
                int n = (int)Builtins.len(pts);
                if (n < 3)
                {
                    Log.Debug($"Polygon must have at least 3 sides, got {n}");
                    return false;
                }
                (double x, double y, double z) vertex = PointToMeters(pts[0]);

                Log.Debug($"Creating polygon: {n} sides, center=({UnitConverter.ToMm(center.x):F2}, {UnitConverter.ToMm(center.y):F2})mm, " +
                    $"vertex=({UnitConverter.ToMm(vertex.x):F2}, {UnitConverter.ToMm(vertex.y):F2})mm");

                var result = context.SketchManager.CreatePolygon(
                    center.x, center.y, center.z,
                    vertex.x, vertex.y, vertex.z,
                    n, true) as object[];

                if (result == null || result.Length == 0)
                {
                    Log.Debug("CreatePolygon failed - no segments returned");
                    return false;
                }

                Log.Debug($"CreatePolygon returned {result.Length} segments");

                var lines = constraint.lines;
                int lineCount = (int)Builtins.len(lines);
                // Pairing stops at the shorter list, so with 6 segments and 4 lines only the first
                // 4 segments are registered.
                for (int i = 0; i < result.Length && i < lineCount; i++)
                {
                    if (result[i] is SketchSegment seg)
                    {
                        var line = lines[i];
                        string id = (string)line.id;
                        cache.Register(seg, id, line);
                        Log.Debug($"Registered polygon line {i}: {id}");

                        // A shared corner is passed to CachePoint once by each of its two adjacent
                        // lines.
                        if (seg is SketchLine sl)
                        {
                            CachePoint(sl.GetStartPoint2() as SketchPoint, line.start, cache);
                            CachePoint(sl.GetEndPoint2() as SketchPoint, line.end, cache);
                        }
                    }
                }

                // Register the polygon center point
                string centerId = (string)constraint.center.id;
                Sketch activeSketch = context.SketchManager.ActiveSketch;
                if (activeSketch != null)
                {
                    var points = activeSketch.GetSketchPoints2() as object[];
                    if (points != null)
                    {
                        foreach (var p in points)
                        {
                            // Only X and Y are compared, and the first sketch point within
                            // tolerance is taken.
                            if (p is SketchPoint sp &&
                                Math.Abs(sp.X - center.x) < PointMatchToleranceM &&
                                Math.Abs(sp.Y - center.y) < PointMatchToleranceM)
                            {
                                // An id already cached stops the search without registering a
                                // second point.
                                if (cache.ContainsId(centerId))
                                    break;

                                cache.Register(sp, centerId, constraint.center);
                                Log.Debug($"Registered polygon center: {centerId}");
                                break;
                            }
                        }
                    }
                }
                // True is returned even when no center point matched or fewer lines than segments
                // were registered.
                return true;
            }
        }
    }
}
