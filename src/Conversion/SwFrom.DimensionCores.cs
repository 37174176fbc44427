/*
 * Converts SolidWorks sketch dimensions into design-model dimension objects for ellipse radii,
 * concentric arcs, angles between two entities, and curve radii. Each method resolves the
 * SolidWorks entities a dimension refers to into design objects held in EntityCache, checks that
 * they fit its case, and returns null on any failed check so the caller can try another
 * conversion. A successful match calls a factory on _design with the value, text position, driving
 * flag and id. Only the radial path converts its value to millimetres here.
 */
#nullable disable
using System.Linq;

namespace Fennetec.Addin.SW.Conversion
{
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;
    using static Fennetec.Addin.SW.Log;

    /// <summary>
    /// Handles reading dimension values from SolidWorks into design.
    /// </summary>
    public static partial class SwFrom
    {
        /// <summary>
        /// Try to convert an ellipse axis distance into EllipseRadiusDimension (major or minor).
        /// SW uses DistanceDimension for ellipse radii; we remap to design variant based on which point is the center.
        /// </summary>
        private static dynamic TryConvertEllipseRadiusDimension(
            SketchContext context,
            EntityCache cache,
            object swEntity1,
            object swEntity2,
            double valueMm,
            dynamic textPosition,
            bool isDriving,
            string id)
        {
            // Both entities must be sketch points and the cache must hold ellipse axis owners;
            // otherwise null signals that this is not an ellipse radius.
            if (!cache.HasEllipseAxisOwners
                || swEntity1 is not SketchPoint
                || swEntity2 is not SketchPoint)
            {
                return null;
            }

            // The two point ids are looked up together as an axis pair, and isMajor selects which
            // of the two design factories is called below.
            if (!cache.TryGetEllipseAxisOwner(
                    GetId(context.Doc, swEntity1),
                    GetId(context.Doc, swEntity2),
                    out dynamic designEllipse,
                    out bool isMajor))
            {
                return null;
            }

            Log.Debug($"Creating ellipse radius dimension for {id}");
            return isMajor
                ? _design.EllipseMajorRadiusDimension(
                    entity: designEllipse,
                    value: valueMm,
                    text_position: textPosition,
                    is_driving: isDriving,
                    id: id)
                : _design.EllipseMinorRadiusDimension(
                    entity: designEllipse,
                    value: valueMm,
                    text_position: textPosition,
                    is_driving: isDriving,
                    id: id);
        }

        private static dynamic TryConvertConcentricDimension(
            dynamic swEntity1,
            dynamic swEntity2,
            dynamic designEntity1,
            dynamic designEntity2,
            double valueMm,
            dynamic textPosition,
            bool isDriving,
            string id)
        {
            // Both SolidWorks entities must be arcs. The design side may still be a Circle or an
            // Arc, which is checked further down.
            if (swEntity1 is not SketchArc swArc1 || swEntity2 is not SketchArc swArc2)
                return null;

            // Get center points
            var center1 = swArc1.GetCenterPoint2() as SketchPoint;
            var center2 = swArc2.GetCenterPoint2() as SketchPoint;
            // An arc without a readable centre point cannot be tested for concentricity, so the
            // conversion gives up.
            if (center1 == null || center2 == null)
                return null;

            // Check if same center (within tolerance)
            bool sameCenter = SamePosition(center1, center2);
            // SamePosition compares the two centres. Arcs with different centres are not
            // concentric, so null is returned and other conversions can handle the dimension.
            if (!sameCenter)
                return null;

            // Check design types
            string type1 = designEntity1.__class__.__name__;
            string type2 = designEntity2.__class__.__name__;
            // For example, Circle with Arc passes, while Line with Circle is logged and rejected.
            if ((type1 != "Circle" && type1 != "Arc") ||
                (type2 != "Circle" && type2 != "Arc"))
            {
                Debug($"Concentric but types {type1}, {type2} not Circle/Arc");
                return null;
            }

            Debug($"Creating ConcentricDimension for {id}, value={valueMm}mm");
            return _design.ConcentricDimension(
                first: designEntity1,
                second: designEntity2,
                value: valueMm,
                text_position: textPosition,
                is_driving: isDriving,
                id: id);
        }

        private static dynamic ReadAngularDimensionCore(SketchContext context, EntityCache cache, IDisplayDimension dispDim, double value, dynamic textPosition, bool isDriving, string id)
        {
            // Get entities using shared helper
            object[] entities = GetDimensionEntities(dispDim);
            // At least two entities are required; any beyond the first two are ignored.
            if (entities == null || entities.Length < 2)
            {
                Debug($"ReadAngularDimension: Need 2 entities for {id}");
                return null;
            }

            // Get design objects from cache
            dynamic design1 = GetCachedDesignObject(context, cache, entities[0]);
            dynamic design2 = GetCachedDesignObject(context, cache, entities[1]);

            // If either entity is missing from the cache, no dimension is built. The design types
            // are not checked here, so any two resolved objects reach AngularDimension.
            if (design1 == null || design2 == null)
            {
                Debug($"ReadAngularDimension: Could not resolve lines for {id}");
                return null;
            }

            // The angle value is passed on exactly as received, with no unit conversion.
            return _design.AngularDimension(
                first: design1,
                second: design2,
                value: value,
                text_position: textPosition,
                is_driving: isDriving,
                id: id);
        }

        private static dynamic ReadRadialDimensionCore(SketchContext context, EntityCache cache, IDisplayDimension dispDim, double value, dynamic textPosition, bool isDriving, string id)
        {
            // Get entities using shared helper
            object[] entities = GetDimensionEntities(dispDim);
            // Only the first referenced entity is used as the curve being measured.
            if (entities == null || entities.Length < 1)
            {
                Debug($"ReadRadialDimension: No entity for {id}");
                return null;
            }

            // Get design object from cache
            dynamic designEntity = GetCachedDesignObject(context, cache, entities[0]);

            if (designEntity == null)
            {
                Debug($"ReadRadialDimension: Could not resolve curve for {id}");
                return null;
            }
            // Unlike the ellipse and concentric paths, which receive valueMm, this path converts
            // the raw value itself. Callers must therefore pass the unconverted value.
            double mmValue = UnitConverter.ToMm(value);
            return _design.RadialDimension(
                    entity: designEntity,
                    value: mmValue,
                    text_position: textPosition,
                    is_driving: isDriving,
                    id: id);
        }
    }
}
