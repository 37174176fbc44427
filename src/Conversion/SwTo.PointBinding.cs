/*
 * Ellipse and spline methods hold the Python GIL while reading design attributes. They pass each
 * sketch point to BindPoint as a getter, so BindPoint can read it twice. When the design id
 * already maps to a different sketch point, BindPoint first constrains the two as coincident, then
 * re-reads the point and registers it. CachePoint registers one point directly, with no
 * constraint.
 */
using SolidWorks.Interop.sldworks;
using System;

using Python.Runtime;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwTo
    {
        private static void CacheEllipsePoints(SketchEllipse swEllipse, dynamic designEllipse, SketchContext context, EntityCache cache)
        {
            if (swEllipse == null)
                return;

            using (Py.GIL())
            {
                // The center is bound outside the try, so an exception while reading the start or
                // end point is swallowed and the center binding still stands.
                BindPoint(() => swEllipse.GetCenterPoint2() as SketchPoint, (object)designEllipse.center, context, cache);
                try
                {
                    BindPoint(() => swEllipse.GetStartPoint2() as SketchPoint, (object)designEllipse.start, context, cache);
                    BindPoint(() => swEllipse.GetEndPoint2() as SketchPoint, (object)designEllipse.end, context, cache);
                }
                catch
                {
                }
            }
        }

        private static void CacheSplinePoints(SketchSpline swSpline, dynamic designSpline, SketchContext context, EntityCache cache)
        {
            if (swSpline == null)
                return;

            using (Py.GIL())
            {
                // Spline sketch points are matched to design controls by position.
                var splinePoints = swSpline.GetPoints2() as object[];
                if (splinePoints == null)
                    return;

                dynamic controls = designSpline.controls;
                int designCount = Builtins.len(controls);
                // For example, 5 sketch points and 4 design controls bind indices 0 to 3 only.
                int count = Math.Min(splinePoints.Length, designCount);

                for (int i = 0; i < count; i++)
                {
                    // A for-loop variable is one variable shared by all iterations, so the copy
                    // gives each lambda its own index.
                    int index = i;
                    BindPoint(() => (swSpline.GetPoints2() as object[])?[index] as SketchPoint,
                        (object)controls[i].point, context, cache);
                }
            }
        }

        private static void CachePoint(SketchPoint swPoint, dynamic designPoint, EntityCache cache)
        {
            if (swPoint == null || designPoint == null)
                return;

            string id = (string)designPoint.id;
            cache.Register(swPoint, id, designPoint);
        }

        private static void BindPoint(Func<SketchPoint> curvePoint, dynamic designPoint, SketchContext context, EntityCache cache)
        {
            if (designPoint == null) return;

            string id = (string)designPoint.id;
            SketchPoint point = curvePoint();
            if (point == null)
                return;

            // The cache lookup by id is what detects a point shared across curves.
            SketchPoint existing = cache.GetSwEntity(id) as SketchPoint;
            if (existing != null && existing != point)
            {
                // Ensure the new point coincides with the existing shared point.
                if (!SelectAndConstrain(new object[] { point, existing }, SG_COINCIDENT, context))
                {
                    Log.Info("BindPoint: could not tie new point to existing point " + id);
                }
            }

            // Re-read the curve point so the cache holds the current reference.
            SketchPoint refreshed = curvePoint();
            if (refreshed != null)
                cache.Register(refreshed, id, designPoint);
        }
    }
}
