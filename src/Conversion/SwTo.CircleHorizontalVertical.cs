/*
 * Turns design model objects, read as dynamic Python objects, into SolidWorks sketch entities and
 * relations, with each handler tagged by a SwTo name. The circle handler holds the Python lock
 * while it reads the object, scales the center and radius to meters, and creates the circle. It
 * then applies the construction flag, binds the center point and registers the circle in the
 * cache. The constraint handlers only pass the referenced members and a relation constant to
 * ConstrainOne or ConstrainTwo.
 */
using System;
using SolidWorks.Interop.sldworks;
using Python.Runtime;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Static class responsible for converting design objects into SolidWorks API objects.
    /// Uses SwToAttribute methodology for clean, modular entity creation.
    /// </summary>
    public static partial class SwTo
    {
        // ====================================================================
        // GEOMETRIC ENTITIES
        // ====================================================================

        [SwTo("Circle")]
        private static object CreateCircle(dynamic circle, SketchContext context, EntityCache cache)
        {
            // The lock is held for the whole body because every read of circle's members,
            // including the id cast at the end, touches Python objects.
            using (Py.GIL())
            {
                // Convert the center point coordinates to meters
                var c = PointToMeters(circle.center); 
                
                // Read the radius and scale it to meters
                var radiusMeters = (double)ToMeters(circle.radius);

                // Create the circle in the sketch
                var swCircle = context.SketchManager.CreateCircleByRadius(
                    c.Item1, c.Item2, c.Item3, 
                    radiusMeters);

                // A null result means no circle was created, so the construction flag, point
                // binding and cache registration are all skipped.
                if (swCircle == null) return null;

                // Construction Geometry Handling
                SetConstruction(swCircle, circle);
                
                if (swCircle is SketchArc swArc)
                {
                    // The center point is passed as a lambda, so it is fetched from the arc only
                    // when BindPoint invokes it.
                    BindPoint((Func<SketchPoint>)(() => swArc.GetCenterPoint2() as SketchPoint), circle.center, context, cache);
                }

                // Register the circle in the cache for later links to it (e.g. center point bindings)
                string id = (string)circle.id;
                cache.Register(swCircle, id, circle);
                
                return swCircle;
            }
        }

        // ====================================================================
        // SKETCH CONSTRAINTS
        // ====================================================================

        [SwTo("HorizontalConstraint")]
        private static object CreateHorizontalConstraint(dynamic c, SketchContext ctx, EntityCache cache) =>
            ConstrainOne(c.line, SG_HORIZONTAL, ctx, cache);

        [SwTo("VerticalConstraint")]
        private static object CreateVerticalConstraint(dynamic c, SketchContext ctx, EntityCache cache) =>
            ConstrainOne(c.line, SG_VERTICAL, ctx, cache);

        /// <summary>
        /// The point variants pass two members, first and second, to ConstrainTwo, while the line
        /// variants pass one line to ConstrainOne.
        /// </summary>
        [SwTo("HorizontalPointsConstraint")]
        private static object CreateHorizontalPointsConstraint(dynamic c, SketchContext ctx, EntityCache cache) =>
            ConstrainTwo(c.first, c.second, SG_HORIZONTAL_POINTS, ctx, cache);

        [SwTo("VerticalPointsConstraint")]
        private static object CreateVerticalPointsConstraint(dynamic c, SketchContext ctx, EntityCache cache) =>
            ConstrainTwo(c.first, c.second, SG_VERTICAL_POINTS, ctx, cache);
    }
}
