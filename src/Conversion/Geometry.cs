/*
 * Plane geometry for reading native sketch patterns: a representative position per sketch entity
 * (in sketch metres), and the row/ring tests the pattern readers run on member positions. The
 * tests take positions and tolerances in one unit (the readers pass mm) and return results in it.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Conversion
{
    internal static class Geometry
    {
        /// <summary>
        /// Representative position of an entity in sketch metres: a point itself, a line's
        /// midpoint, an arc's or ellipse's centre, a spline's first point, a parabola's apex.
        /// Null for anything else.
        /// </summary>
        public static (double X, double Y)? GetEntityPosition(object entity)
        {
            switch (entity)
            {
                case ISketchPoint p:
                    return (p.X, p.Y);
                case ISketchLine line:
                {
                    var start = line.GetStartPoint2() as ISketchPoint;
                    var end = line.GetEndPoint2() as ISketchPoint;
                    if (start == null || end == null) return null;
                    return ((start.X + end.X) / 2, (start.Y + end.Y) / 2);
                }
                case ISketchArc arc:
                    return PointPosition(arc.GetCenterPoint2());
                case ISketchEllipse ellipse:
                    return PointPosition(ellipse.GetCenterPoint2());
                case ISketchSpline spline:
                {
                    var points = spline.GetPoints2() as object[];
                    if (points == null || points.Length == 0) return null;
                    return PointPosition(points[0]);
                }
                case ISketchParabola parabola:
                    return PointPosition(parabola.GetApexPoint2());
                default:
                    return null;
            }
        }

        private static (double X, double Y)? PointPosition(object point) =>
            point is ISketchPoint p ? (p.X, p.Y) : ((double X, double Y)?)null;

        /// <summary>
        /// True when every point lies within tolerance of the line through the first point and
        /// the point farthest from it. Fewer than three points are always collinear.
        /// </summary>
        public static bool ArePointsCollinear(List<(double X, double Y)> points, double tolerance)
        {
            if (points.Count < 3) return true;
            var first = points[0];
            var far = first;
            double farDistance = 0;
            foreach (var p in points)
            {
                double d = Distance(first, p);
                if (d > farDistance) { farDistance = d; far = p; }
            }
            // All points on top of each other.
            if (farDistance <= tolerance) return true;

            double ux = (far.X - first.X) / farDistance, uy = (far.Y - first.Y) / farDistance;
            foreach (var p in points)
            {
                // Perpendicular distance from the line, via the cross product with its unit direction.
                double offset = Math.Abs((p.X - first.X) * uy - (p.Y - first.Y) * ux);
                if (offset > tolerance) return false;
            }
            return true;
        }

        /// <summary>
        /// Centre of the circle through the first three points, or null with fewer than three
        /// points or when those three are collinear.
        /// </summary>
        public static (double X, double Y)? FindCircleCenter(List<(double X, double Y)> points)
        {
            if (points.Count < 3) return null;
            var a = points[0];
            var b = points[1];
            var c = points[2];
            double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(d) < 1e-12) return null;
            double a2 = a.X * a.X + a.Y * a.Y;
            double b2 = b.X * b.X + b.Y * b.Y;
            double c2 = c.X * c.X + c.Y * c.Y;
            double x = (a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d;
            double y = (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d;
            return (x, y);
        }

        /// <summary>
        /// True when every point's distance from the centre matches the first point's within
        /// tolerance.
        /// </summary>
        public static bool ArePointsOnCircle(List<(double X, double Y)> points, (double X, double Y) center, double tolerance)
        {
            if (points.Count == 0) return false;
            double radius = Distance(center, points[0]);
            foreach (var p in points)
            {
                if (Math.Abs(Distance(center, p) - radius) > tolerance) return false;
            }
            return true;
        }

        /// <summary>
        /// A sketch point (in mm) lying at one common, non-zero distance from every pattern
        /// position (in mm), within 0.1 mm; that is the centre a circular pattern rotates about.
        /// Null when the sketch holds no such point.
        /// </summary>
        public static (double X, double Y)? FindPatternCenterPoint(ISketch sketch, List<(double X, double Y)> points)
        {
            const double tolerance = SwConstants.PATTERN_POSITION_EPSILON_MM;
            if (sketch == null || points.Count == 0) return null;
            var raw = sketch.GetSketchPoints2() as object[];
            if (raw == null) return null;
            foreach (var obj in raw)
            {
                if (!(obj is ISketchPoint sketchPoint)) continue;
                var candidate = (X: UnitConverter.ToMm(sketchPoint.X), Y: UnitConverter.ToMm(sketchPoint.Y));
                if (Distance(candidate, points[0]) <= tolerance) continue;
                if (ArePointsOnCircle(points, candidate, tolerance))
                    return candidate;
            }
            return null;
        }

        private static double Distance((double X, double Y) a, (double X, double Y) b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
