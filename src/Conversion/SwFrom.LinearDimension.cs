/*
 * Converts a SolidWorks display dimension into a dimension object built through the Python design
 * layer in _design, or returns null when its entities cannot be resolved. Conversions are tried in
 * a fixed order: ellipse radius for a plain two-entity linear dimension, concentric for any two
 * entities, then linear diameter. Only when each of these returns nothing does it fall back to an
 * oriented linear dimension. Sketch entities become design objects through GetCachedDesignObject
 * with the shared context and cache, and the value is always passed on in millimetres.
 */
using sw = SolidWorks.Interop.sldworks;
using swconst = SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwFrom
    {
        /// <summary>
        /// Returns the created design dimension or null; textPosition, isDriving and id are
        /// forwarded unchanged to whichever constructor is chosen.
        /// </summary>
        private static dynamic ReadLinearDimensionCore(
            SketchContext context,
            EntityCache cache,
            sw.IDisplayDimension dispDim,
            double value,
            dynamic textPosition,
            bool isDriving,
            string id)
        {
            object[] ents = GetDimensionEntities(dispDim);

            // A missing or empty entity list ends the read with only a debug log, so callers must
            // handle null.
            if (ents == null || ents.Length < 1) {
                Fennetec.Addin.SW.Log.Debug($"ReadLinearDimension: No entities found for {id}");
                return null;
            }

            // For SW Type2 == 2 (linear) with 2 entities, try specialised conversions
            // detected from the actual geometry types, not the user's dimension selection.
            if (ents.Length >= 2 && dispDim.Type2 == (int)swconst.swDimensionType_e.swLinearDimension && !dispDim.Diametric) {
                // The ellipse attempt works on the raw SolidWorks entities before any design
                // lookup, and a non-null result returns at once, so later branches never see that
                // dimension.
                var valueMm = UnitConverter.ToMm(value);
                dynamic result = TryConvertEllipseRadiusDimension(
                    context, cache, ents[0], ents[1],
                    valueMm, textPosition, isDriving, id);
                if (result != null) return result;
            }

            // Linear dimensions need start/end Points, but SolidWorks typically
            // returns the whole Line as the dimension entity.  Derive start/end
            // from the Line when it is the only entity.
            dynamic design0 = null;
            dynamic design1 = null;
            // With two or more entities only the first two are used.
            if (ents.Length >= 2) {
                design0 = GetCachedDesignObject(context, cache, ents[0]);
                design1 = GetCachedDesignObject(context, cache, ents[1]);
            } else if (ents.Length == 1) {
                // A single entity that is not a SketchLine, or a line whose endpoints are not
                // sketch points, leaves both sides null.
                var line = ents[0] as sw.SketchLine;
                if (line != null) {
                    var startPt = line.GetStartPoint2() as sw.SketchPoint;
                    var endPt = line.GetEndPoint2() as sw.SketchPoint;
                    if (startPt != null && endPt != null) {
                        design0 = GetCachedDesignObject(context, cache, startPt);
                        design1 = GetCachedDesignObject(context, cache, endPt);
                    }
                }
            }
            if (design0 == null || design1 == null) {
                Fennetec.Addin.SW.Log.Debug($"ReadLinearDimension: Could not resolve entities for {id}");
                return null;
            }

            var valueMm2 = UnitConverter.ToMm(value);

            // Re-detect concentric via design layer when SW reports 2 entities
            if (ents.Length >= 2) {
                // The concentric check runs before the diameter and orientation handling, so a
                // match wins even for horizontal or vertical dimension types.
                dynamic result = TryConvertConcentricDimension(
                    ents[0], ents[1], design0, design1,
                    valueMm2, textPosition, isDriving, id);
                if (result != null) return result;
            }

            // Re-detect diametric based on actual geometry
            if (dispDim.Diametric || dispDim.Type2 == (int)swconst.swDimensionType_e.swDimensionTypeDiametricLinear) {
                // Types are read from the Python class names of the resolved design objects.
                string type0 = design0.__class__.__name__;
                string type1 = design1.__class__.__name__;
                // Swap so the line is the first arg
                if (type0 == "Point" && type1 == "Line") {
                    (design0, design1) = (design1, design0);
                    (type0, type1) = (type1, type0);
                }
                // Only Line–Line or Line–Point pairs become a LinearDiameterDimension; any other
                // pair is logged and falls through to the ordinary linear dimension below.
                if (type0 == "Line" && (type1 == "Line" || type1 == "Point")) {
                    Fennetec.Addin.SW.Log.Debug($"Creating LinearDiameterDimension for {id}");
                    return _design.LinearDiameterDimension(
                        first: design0, second: design1, value: valueMm2,
                        text_position: textPosition,
                        is_driving: isDriving, id: id);
                }
                Fennetec.Addin.SW.Log.Debug($"Diametric dim {id}: types ({type0}, {type1})");
            }

            dynamic orientation;
            // For example, swHorLinearDimension gives HORIZONTAL, while plain swLinearDimension
            // and any unlisted Type2 give ALIGNED.
            switch (dispDim.Type2) {
                case (int)swconst.swDimensionType_e.swHorLinearDimension:
                    orientation = _design.LinearOrientation.HORIZONTAL;
                    break;
                case (int)swconst.swDimensionType_e.swVertLinearDimension:
                    orientation = _design.LinearOrientation.VERTICAL;
                    break;
                default:
                    orientation = _design.LinearOrientation.ALIGNED;
                    break;
            }

            return _design.LinearDimension(
                first: design0,
                second: design1,
                value: valueMm2,
                text_position: textPosition,
                orientation: orientation,
                is_driving: isDriving,
                id: id);
        }
    }
}
