/*
 * Converts a SolidWorks diameter dimension into a Python design-model diameter dimension. It takes
 * the first entity the dimension's annotation is attached to, resolves it to a cached design curve
 * and converts the value to millimetres. A separate helper has a Python repair module recompute a
 * design sketch's bounds. A missing entity or curve is logged and gives null, and errors in the
 * two helpers are logged and swallowed.
 */
using System;
using Fennetec.Addin.SW;
using Python.Runtime;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwFrom
    {
        private static object ReadDiameterDimensionCore(
            SketchContext context,
            EntityCache cache,
            IDisplayDimension dispDim,
            double value,
            dynamic textPosition,
            bool isDriving,
            string id)
        {
            // Null here means either no attached entities or an exception while reading them.
            var entities = GetDimensionEntities(dispDim);

            if (entities == null || entities.Length < 1)
            {
                Log.Debug($"ReadDiameterDimension: No entity for {id}");
                return null;
            }

            // Only the first attached entity is used, and any others are ignored.
            dynamic curve = GetCachedDesignObject(context, cache, entities[0]);
            if (curve == null)
            {
                Log.Debug($"ReadDiameterDimension: Could not resolve curve for {id}");
                return null;
            }

            // The text position passes through unchanged, and only the numeric value is converted.
            double valueMm = UnitConverter.ToMm(value);
            return _design.DiameterDimension(entity: curve, value: valueMm, text_position: textPosition, is_driving: isDriving, id: id);
        }

        private static object[] GetDimensionEntities(IDisplayDimension dispDim)
        {
            try
            {
                var anno = dispDim.GetAnnotation() as IAnnotation;
                if (anno != null)
                {
                    // The newer query is tried first, and the older one is used when it returns
                    // null, a non-array or an empty array.
                    var entities = anno.GetAttachedEntities3() as object[];
                    if (entities != null && entities.Length > 0) return entities;

                    entities = anno.GetAttachedEntities2() as object[];
                    if (entities != null && entities.Length > 0) return entities;
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"GetDimensionEntities error: {ex.Message}");
            }

            return null;
        }

        private static void ComputeSketchBounds(dynamic designSketch)
        {
            try
            {
                // The module is imported on every call, and any failure leaves the sketch's bounds
                // as they were, with only a debug log.
                dynamic repair = Py.Import("design.design_repair");
                repair.update_bounding_box_sketch(designSketch);
                // The bounds are read back from the sketch after the update.
                Log.Debug(string.Format("Bounds: {0} to {1}", (object)designSketch.bounds_min, (object)designSketch.bounds_max));
            }
            catch (Exception ex)
            {
                Log.Debug($"ComputeSketchBounds error: {ex.Message}");
            }
        }
    }
}
