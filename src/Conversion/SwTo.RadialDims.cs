/*
 * Each converter is tagged with an SwTo attribute naming one dimension kind. It reads a
 * scripting-model dimension under the Python GIL and resolves its referenced geometry through
 * SwRegistry.ToSw. It then converts the value and label position to meters and passes everything
 * to ApplyDimension. If referenced geometry does not resolve, it returns null and makes no
 * dimension.
 */
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwTo
    {
        #region Dimensions

        [SwTo("RadialDimension")]
        private static object? CreateRadialDimension(dynamic dimension, SketchContext context, EntityCache? cache)
        {
            // Every read of the dynamic Python object happens inside this block, which holds the
            // interpreter lock those accesses require.
            using (Py.GIL())
            {
                object? entity = SwRegistry.ToSw(dimension.entity, context, cache);
                // Unresolved geometry skips the dimension and returns null before any value or
                // position is read.
                if (entity == null)
                    return null;

                var entities = new object?[] { entity };
                var textPosition = PointToMeters2D((object)dimension.text_position);
                double distance = ToMeters(dimension.value);
                bool isDriving = (bool)dimension.is_driving;

                // Created as radial: the default placement makes a diameter dimension on a circle.
                return ApplyDimension(entities, textPosition, distance, isDriving, context,
                    (p, ctx) => ctx.Doc.AddRadialDimension2(p.Item1, p.Item2, p.Item3) as DisplayDimension, null);
            }
        }

        [SwTo("DiameterDimension")]
        private static object? CreateDiameterDimension(dynamic dimension, SketchContext context, EntityCache? cache)
        {
            using (Py.GIL())
            {
                object? entity = SwRegistry.ToSw(dimension.entity, context, cache);
                if (entity == null)
                    return null;

                var entities = new object?[] { entity };
                var textPosition = PointToMeters2D((object)dimension.text_position);
                double distance = ToMeters(dimension.value);
                bool isDriving = (bool)dimension.is_driving;

                // This is the only converter that passes a postCreate action; it makes the
                // display dimension show as a diameter.
                return ApplyDimension(entities, textPosition, distance, isDriving, context, null, (DisplayDimension dim) =>
                {
                    dim.Diametric = true;
                });
            }
        }

        [SwTo("ConcentricDimension")]
        private static object? CreateConcentricDimension(dynamic dimension, SketchContext context, EntityCache? cache)
        {
            using (Py.GIL())
            {
                object? first = SwRegistry.ToSw(dimension.first, context, cache);
                object? second = SwRegistry.ToSw(dimension.second, context, cache);
                // Both references must resolve; if either is missing, nothing is created.
                if (first == null || second == null)
                    return null;

                // The two entities are passed in model order, first then second.
                var entities = new object?[] { first, second };
                var textPosition = PointToMeters2D((object)dimension.text_position);
                double distance = ToMeters(dimension.value);
                bool isDriving = (bool)dimension.is_driving;

                return ApplyDimension(entities, textPosition, distance, isDriving, context, null, null);
            }
        }

        #endregion
    }
}
