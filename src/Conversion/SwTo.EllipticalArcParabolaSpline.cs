/*
 * Converts three kinds of design-model entities, tagged by SwTo attributes as EllipticalArc,
 * ConicCurve and FittedSpline, into SolidWorks sketch segments. Each creator holds the Python GIL
 * while it reads the dynamic Python object, converts its points with PointToMeters and calls the
 * matching SketchManager method on the context. On success, the segment goes to SetConstruction
 * and then to a caching helper that binds its sketch points to the design points in the shared
 * EntityCache. On failure, null is returned and nothing is cached. The parabola creator computes a
 * focus from the apex and chord rather than reading one from the model.
 */
namespace Fennetec.Addin.SW.Conversion
{
    using global::Python.Runtime;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;
    using System;

    /// <summary>
    /// Provides utilities for converting CAD entities to SolidWorks sketch elements.
    /// </summary>
    public static partial class SwTo
    {
        #region Elliptical Arc Creation

        /// <summary>
        /// Creates an elliptical arc in the sketch from a design entity.
        /// </summary>
        /// <param name="ellipticalArc">The elliptical arc entity from Python bridge</param>
        /// <param name="context">Current sketch context</param>
        /// <param name="cache">Entity cache to update</param>
        /// <returns>Created sketch segment or null if failed</returns>
        [SwTo("EllipticalArc")]
        private static object CreateEllipticalArc(dynamic ellipticalArc, SketchContext context, EntityCache cache)
        {
            // The GIL must be held for every attribute access on the dynamic Python object; the
            // using block releases it on every exit, including the early null returns.
            using (Py.GIL())
            {
                (double x, double y, double z) center = PointToMeters(ellipticalArc.center);
                (double x, double y, double z) start = PointToMeters(ellipticalArc.start);
                (double x, double y, double z) end = PointToMeters(ellipticalArc.end);

                (double majorX, double majorY, double majorZ, double minorX, double minorY, double minorZ) axes =
                    EllipseAxes(center.x, center.y, center.z, ellipticalArc);
                // The axis endpoints come from EllipseAxes, which receives the already converted
                // center together with the raw Python entity.
                var swEllipse = context.SketchManager.CreateEllipticalArc(
                    center.x, center.y, center.z,
                    axes.majorX, axes.majorY, axes.majorZ,
                    axes.minorX, axes.minorY, axes.minorZ,
                    start.x, start.y, start.z,
                    end.x, end.y, end.z,
                    SwConstants.ROTATION_DIR_CCW);

                // A null result means SolidWorks did not create the geometry; returning before
                // SetConstruction and caching keeps the cache free of entries for a segment that
                // does not exist.
                if (swEllipse == null) return null;

                // Set construction geometry flag if applicable
                SetConstruction(swEllipse, ellipticalArc);
                // The as-cast yields null if the returned object is not a SketchEllipse, and that
                // null is passed on unchanged.
                CacheEllipsePoints(swEllipse as SketchEllipse, ellipticalArc, context, cache);

                return swEllipse;
            }
        }

        #endregion

        #region Conic Curve Creation (Parabola)

        /// <summary>
        /// Creates a parabola in the sketch from a design entity.
        /// The focus is placed on the line from the apex towards the midpoint of the chord
        /// between start and end points.
        /// </summary>
        /// <param name="conicCurve">The conic curve entity from Python bridge</param>
        /// <param name="context">Current sketch context</param>
        /// <param name="cache">Entity cache to update</param>
        /// <returns>Created sketch segment or null if failed</returns>
        [SwTo("ConicCurve")]
        private static object CreateParabola(dynamic conicCurve, SketchContext context, EntityCache cache)
        {
            using (Py.GIL())
            {
                // Get the apex point (vertex of the parabola)
                (double x, double y, double z) apex = PointToMeters(conicCurve.apex);
                (double x, double y, double z) start = PointToMeters(conicCurve.start);
                (double x, double y, double z) end = PointToMeters(conicCurve.end);

                // Calculate midpoint of chord
                double midX = (start.x + end.x) / 2;
                double midY = (start.y + end.y) / 2;

                // Vector from apex to midpoint of chord
                double dx = midX - apex.x;
                double dy = midY - apex.y;
                // Direction is measured in the XY plane only; the z values of start, end and apex
                // do not affect it.
                double distance = Math.Sqrt(dx * dx + dy * dy);

                // When the apex sits on the chord midpoint within PointMatchToleranceM, the
                // direction vector has no length and the normalisation below would divide by zero,
                // so the parabola is skipped.
                if (distance < PointMatchToleranceM)
                {
                    Log.Debug("CreateParabola: Cannot determine parabola direction");
                    return null;
                }

                // Normalize direction
                dx /= distance;
                dy /= distance;

                // y = x² / (4f) through the chord ends puts the focus at (half chord)² / (4 ·
                // distance of apex from chord midpoint) from the apex
                double halfChordX = start.x - midX, halfChordY = start.y - midY;
                double focalLength = (halfChordX * halfChordX + halfChordY * halfChordY) / (4 * distance);
                // Example: apex (0,0), start (-2,1) and end (2,1) give midpoint (0,1), distance 1,
                // unit direction (0,1), half chord 2, focal length 1 and focus (0,1).
                double focusX = apex.x + dx * focalLength;
                double focusY = apex.y + dy * focalLength;
                // The focus takes the apex z, so it lies in the apex's plane whatever the z of the
                // chord ends.
                double focusZ = apex.z;

                // Create parabola using focus, apex, start, and end points
                var swParabola = context.SketchManager.CreateParabola(
                    focusX, focusY, focusZ,
                    apex.x, apex.y, apex.z,
                    start.x, start.y, start.z,
                    end.x, end.y, end.z
                    );

                if (swParabola == null) return null;

                // Set construction geometry flag if applicable
                SetConstruction(swParabola, conicCurve);
                CacheParabolaPoints(swParabola as SketchParabola, conicCurve, context, cache);

                return swParabola;
            }
        }

        /// <summary>
        /// Caches parabola point references for constraint adjustment.
        /// </summary>
        private static void CacheParabolaPoints(
            SketchParabola swParabola, dynamic designParabola,
            SketchContext context, EntityCache cache)
        {
            // Guards against the null from the as-cast at the call site, so no points are bound
            // for a segment of another type.
            if (swParabola == null) return;

            // Any exception while reading the Python attributes or binding is logged and
            // swallowed, so the parabola stays in the sketch and is still returned; bindings made
            // before the failure are not undone here.
            try
            {
                // Cache apex (vertex) point
                BindPoint(() => swParabola.GetApexPoint2() as SketchPoint,
                          (object)designParabola.apex, context, cache);

                // Cache start point
                BindPoint(() => swParabola.GetStartPoint2() as SketchPoint,
                          (object)designParabola.start, context, cache);

                // Cache end point
                BindPoint(() => swParabola.GetEndPoint2() as SketchPoint,
                          (object)designParabola.end, context, cache);
            }
            catch (Exception ex)
            {
                Log.Debug($"Error caching parabola points: {ex.Message}");
            }
        }
        #endregion
        #region Spline Creation (FittedSpline)

        /// <summary>
        /// Creates a spline (fitted spline) in the sketch from a design entity.
        /// Uses control points to generate a smooth spline through the given vertices.
        /// </summary>
        /// <param name="spline">The fitted spline entity from Python bridge</param>
        /// <param name="context">Current sketch context</param>
        /// <param name="cache">Entity cache to update</param>
        /// <returns>Created sketch segment or null if failed</returns>
        [SwTo("FittedSpline")]
        private static object CreateSpline(dynamic spline, SketchContext context, EntityCache cache)
        {
            using (Py.GIL())
            {
                // Get control points from the fitted spline
                dynamic controlPoints = spline.controls;

                // Count control points
                int pointCount = Builtins.len(controlPoints);
                // Fewer than two points cannot define a curve, so nothing is created and null is
                // returned.
                if (pointCount < 2)
                {
                    Log.Debug("CreateSpline: Need at least 2 control points");
                    return null;
                }

                // Convert control points to array format expected by CreateSpline2
                // Format: [x1, y1, z1, x2, y2, z2, ...]
                var pointArray = new double[pointCount * 3];

                // Each control's point attribute is converted, not the control object itself.
                for (int i = 0; i < pointCount; i++)
                {
                    (double x, double y, double z) convertedPoint = PointToMeters(controlPoints[i].point);

                    // Point i fills slots 3i to 3i+2; with three controls the array holds nine
                    // values and the second point occupies indices 3, 4 and 5.
                    pointArray[i * 3] = convertedPoint.x;
                    pointArray[i * 3 + 1] = convertedPoint.y;
                    pointArray[i * 3 + 2] = convertedPoint.z;
                }

                // Create the spline using CreateSpline2 which accepts flat array
                var swSpline = context.SketchManager.CreateSpline2(pointArray, false);

                // As in the other creators, a null segment leaves both the construction flag and
                // the cache untouched.
                if (swSpline == null) return null;

                // Set construction geometry flag if applicable
                SetConstruction(swSpline, spline);

                // Cache spline points for constraint adjustment
                CacheSplinePoints(swSpline as SketchSpline, spline, context, cache);

                // The caller receives the segment object exactly as CreateSpline2 returned it, not
                // the SketchSpline cast used for caching.
                return swSpline;
            }
        }
        #endregion
    }
}
