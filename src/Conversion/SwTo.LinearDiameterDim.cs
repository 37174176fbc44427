/*
 * Converts a diameter dimension from the Python-side sketch model into a SolidWorks linear
 * dimension between its two endpoints, driven at half the diameter. Under the Python GIL it
 * converts both endpoints through SwRegistry with the shared context and cache. It then hands the
 * points, text position, half value and driving flag to ApplyDimension. The method is tagged with
 * the "LinearDiameterDimension" key through the SwTo attribute.
 */
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Linq;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// SolidWorks API conversion templates.
    /// Provides methods to create SolidWorks objects from Fennetec sketch entities.
    /// </summary>
    public static partial class SwTo
    {
        /// <summary>
        /// Create linear diameter dimension from Fennetec LinearDiameterDimension.
        /// Uses point-based API because API does not permit displaying diametral dimension.
        /// </summary>
        /// <param name="dimension">Fennetec LinearDiameterDimension object</param>
        /// <param name="context">Sketch context</param>
        /// <param name="cache">Entity cache</param>
        /// <returns>Created dimension, or null if the points could not be converted</returns>
        [SwTo("LinearDiameterDimension")]
        private static dynamic CreateLinearDiameterDimension(dynamic dimension, SketchContext context, EntityCache cache)
        {
            // Every read of the dynamic dimension's attributes touches a Python object, so the
            // whole body holds the GIL; the using block releases it on every return, including the
            // early null return.
            using (Py.GIL())
            {
                // Convert first and second entities to SolidWorks points
                object startPoint = SwRegistry.ToSw(dimension.first, context, cache);
                object endPoint = SwRegistry.ToSw(dimension.second, context, cache);
                
                // If either endpoint fails to convert, no dimension is created and the caller gets
                // null.
                if (startPoint == null || endPoint == null)
                    return null;
                
                // Calculate half distance
                var distanceInMeters = (double)ToMeters(dimension.value);
                // For example, a value that converts to 0.02 m (a 20 mm diameter) gives 0.01 m,
                // logged as 10mm instead of 20mm.
                var halfDistanceMeters = distanceInMeters / 2.0;
                
                // Log the API limitation
                Fennetec.Addin.SW.Log.Debug(
                    $"CreateLinearDiameterDimension: API limitation - creating LinearDimension " +
                    $"with half value ({UnitConverter.ToMm(halfDistanceMeters)}mm instead of {UnitConverter.ToMm(distanceInMeters)}mm diameter)"
                );
                
                // Create linear dimension with half the diameter value at text position
                var sketchPoints = new object[] { startPoint, endPoint };
                var textPosition = PointToMeters2D((object)dimension.text_position);
                
                // Get driving status directly from attribute
                bool isDriving = (bool)dimension.is_driving;
                
                // The points go in first-then-second order, and ApplyDimension's result is
                // returned unchanged.
                return ApplyDimension(sketchPoints, textPosition, halfDistanceMeters, isDriving, context, null, null);
            }
        }
    }
}
