/*
 * Converts Python dimension objects into sketch dimensions on the active document. Both converters
 * hold the Python GIL and resolve the two referenced entities through SwRegistry.ToSw with the
 * shared context and cache. They return null when either entity fails to resolve. The linear
 * converter prefers a sketch line joining the two points and picks a horizontal or vertical add
 * function from the orientation's name. Each converter then passes its entities, text position,
 * value and driving flag to ApplyDimension.
 */
using System;
using Python.Runtime;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Linear and angular dimension converters for the <c>SwTo</c> partial.
    /// </summary>
    public static partial class SwTo
    {
        // -------------------------------------------------------------
        // LinearDimension
        //
        // Resolves both endpoints through the registry. When a sketch
        // line joins the two points the dimension is put on the line,
        // otherwise on the two points. The orientation picks a
        // horizontal or vertical placement; anything else (or a missing
        // orientation) falls back to ApplyDimension's default.
        // -------------------------------------------------------------
        [SwTo("LinearDimension")]
        private static object CreateLinearDimension(dynamic dimension, SketchContext context, EntityCache cache)
        {
            // The GIL stays held for the whole body because every read of a dimension member
            // touches a Python object.
            using (Py.GIL())
            {
                object first = SwRegistry.ToSw(dimension.first, context, cache);
                object second = SwRegistry.ToSw(dimension.second, context, cache);

                // An unresolved entity on either side produces a null result, and no dimension is
                // added.
                if (first == null || second == null)
                {
                    return null;
                }

                // The as casts turn entities that are not sketch points into null rather than
                // throwing.
                SketchLine line = FindLineBetween(first as SketchPoint, second as SketchPoint, context);
                object[] entities = line != null
                    ? new object[] { line }
                    : new object[] { first, second };

                // ALIGNED stays in effect when reading orientation or its name throws, because the
                // catch swallows that failure.
                string orientation = "ALIGNED";
                try
                {
                    orientation = dimension.orientation.name;
                }
                catch
                {
                }

                Func<(double, double, double), SketchContext, DisplayDimension> addFn = null;
                // The comparisons are exact and case-sensitive, so a name such as "horizontal"
                // leaves addFn null.
                if (orientation == "HORIZONTAL")
                {
                    // Item1, Item2 and Item3 are the x, y and z of the text position, already in
                    // meters.
                    addFn = (p, ctx) => ctx.Doc.AddHorizontalDimension2(p.Item1, p.Item2, p.Item3) as DisplayDimension;
                }
                else if (orientation == "VERTICAL")
                {
                    addFn = (p, ctx) => ctx.Doc.AddVerticalDimension2(p.Item1, p.Item2, p.Item3) as DisplayDimension;
                }

                (double, double, double) positionMeters = PointToMeters2D((object)dimension.text_position);
                // The linear value goes through ToMeters, unlike the angular value, which is only
                // cast.
                double valueMeters = ToMeters(dimension.value);
                bool isDriving = (bool)dimension.is_driving;

                return ApplyDimension(
                    entities,
                    positionMeters,
                    valueMeters,
                    isDriving,
                    context,
                    addFn,
                    null);
            }
        }

        // -------------------------------------------------------------
        // AngularDimension
        //
        // Resolves the two entities the angle is measured between and
        // places the dimension on both through ApplyDimension's default
        // branch. The value is passed on as given.
        // -------------------------------------------------------------
        [SwTo("AngularDimension")]
        private static object CreateAngularDimension(dynamic dimension, SketchContext context, EntityCache cache)
        {
            using (Py.GIL())
            {
                object first = SwRegistry.ToSw(dimension.first, context, cache);
                object second = SwRegistry.ToSw(dimension.second, context, cache);

                if (first == null || second == null)
                {
                    return null;
                }

                // Both entities are kept in resolved order, with no line lookup as in the linear
                // case.
                object[] entities = new object[] { first, second };

                (double, double, double) positionMeters = PointToMeters2D((object)dimension.text_position);
                double angle = (double)dimension.value;
                bool isDriving = (bool)dimension.is_driving;

                // Passing null for the add function selects ApplyDimension's default placement for
                // the angle.
                return ApplyDimension(
                    entities,
                    positionMeters,
                    angle,
                    isDriving,
                    context,
                    null,
                    null);
            }
        }
    }
}
