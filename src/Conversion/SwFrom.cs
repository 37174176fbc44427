/*
 * Converts SolidWorks sketch points, lines and arcs into objects of the scripting design model,
 * keyed by IDs built from persist references. Read resolves the sketch context, holds the design
 * module for the call and passes the entity to SwRegistry, which dispatches to the private handler
 * marked with the matching SwFrom attribute. The line and arc handlers send their own points back
 * through SwRegistry, so nested points follow the same dispatch and cache as top-level ones. Each
 * handler registers its result in the EntityCache under both the SolidWorks object and its ID.
 * Lengths are converted to millimetres, and skipped or failed items give null.
 */
using System;
using Fennetec.Addin.SW.Common;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    ///     Handles all read operations from SolidWorks to the design model
    ///     Converts SolidWorks entities into design model entities; the handler methods
    ///     are marked with the SwFrom attribute and dispatched through the SwRegistry
    /// </summary>
    public static partial class SwFrom
    {
        private static int _sketchCounter = 0;

        /// <summary>
        ///     Read a SolidWorks entity into the design model using the sketch context registered for the token
        /// </summary>
        /// <param name="entity">the SolidWorks entity</param>
        /// <param name="sketchToken">the token of the registered sketch context</param>
        /// <param name="cache">the cache of already converted entities</param>
        public static object Read(object entity, string sketchToken, EntityCache cache)
        {
            // An unknown token gives a null context, so the caller gets null instead of an
            // exception.
            SketchContext context = SketchContextRegistry.Get(sketchToken);
            if (context == null)
                return null;
            return Read(entity, context, cache);
        }


        /// <summary>
        /// Transform SolidWorks entities into design model entities
        /// </summary>
        /// <param name="entity">the SolidWorks entity</param>
        /// <param name="context">the current sketch context</param>
        /// <param name="cache">the cache of already converted entities</param>
        public static object Read(object entity, SketchContext context, EntityCache cache)
        {
            if (entity == null || context == null)
                return null;

            // The runtime type name is used only for log messages.
            string entityName = entity.GetType().Name;

            Log.Debug("Reading entity: " + entityName);
            try
            {
                // The design module stays acquired for the whole conversion, including any nested
                // point conversions done by the handlers.
                using (DesignModule.Acquire())
                {
                    object converted = SwRegistry.FromSw(entity, context, cache);
                    Log.Debug("Successfully read " + entityName);
                    return converted;
                }
            }
            catch (Exception e)
            {
                // Any exception from dispatch or a handler is logged and turned into null. Callers
                // therefore cannot tell a failure apart from a skipped entity.
                Log.Error(e, "Could not read the sketch");
                return null;
            }
        }

        /// <summary>
        /// Builds a text ID from the document's persist reference, so the same entity maps to the
        /// same ID. It returns null for a null entity or when no byte array comes back. For
        /// example, a 3-byte reference becomes 4 Base64 characters.
        /// </summary>
        internal static string GetId(IModelDoc2 doc, object entity)
        {
            if (entity == null) return null;
            byte[] persist = doc.Extension.GetPersistReference3(entity) as byte[];
            if (persist == null) return null;
            return System.Convert.ToBase64String(persist);
        }

        /// <summary>
        ///     Convert a SolidWorks SketchPoint into a design point
        /// </summary>
        [SwFrom(typeof(SketchPoint))]
        private static object ReadPoint(object obj, SketchContext context, EntityCache cache)
        {
            if (!(obj is SketchPoint sketchPoint)) return null;

            string id = GetId(context.Doc, sketchPoint);
            // SketchPoint coordinates are in SolidWorks units and are converted here so the model
            // receives millimetres.
            double x = UnitConverter.ToMm(sketchPoint.X);
            double y = UnitConverter.ToMm(sketchPoint.Y);
            double z = UnitConverter.ToMm(sketchPoint.Z);

            dynamic point = _design.Point(x: x, y: y, z: z, id: id);
            cache.Register(sketchPoint, id, point);
            return point;
        }

        /// <summary>
        ///     Convert a SolidWorks SketchLine into a design line
        /// </summary>
        [SwFrom(typeof(SketchLine))]
        private static object ReadLine(object obj, SketchContext context, EntityCache cache)
        {
            SketchSegment sketchSegment = obj as SketchSegment;
            // Both casts must succeed, because the ID, style and construction flag come from the
            // segment view and the geometry comes from the line view.
            if (!(obj is SketchLine sketchLine) || sketchSegment == null) return null;

            string id = GetId(context.Doc, sketchSegment);

            SketchPoint startPoint = sketchLine.GetStartPoint2() as SketchPoint;
            SketchPoint endPoint = sketchLine.GetEndPoint2() as SketchPoint;

            if (startPoint == null || endPoint == null)
            {
                Log.Debug("Line " + id + " has null endpoints, skipping");
                return null;
            }

            // Endpoints are dispatched rather than built directly, so a point shared by several
            // segments follows the same registry and cache path each time.
            dynamic start = SwRegistry.FromSw(startPoint, context, cache);
            dynamic end = SwRegistry.FromSw(endPoint, context, cache);

            // The default of -1 means a failed style read can never match the construction test
            // below.
            int style = -1;
            try { style = sketchSegment.Style; }
            catch (Exception e) { Log.Warn("Could not read line (" + id + ") style (" + e.Message + "); treating as non-construction."); }

            // The centre style (4) marks a construction line; a centerline is construction
            // geometry drawn without it (as CreateCenterLine leaves it).
            bool isConstruction = style == (int)swLineStyles_e.swLineCENTER;
            // Centerline is only checked when the segment is not a construction line, so the two
            // flags are never both true.
            bool isCenterline = !isConstruction && sketchSegment.ConstructionGeometry;

            dynamic line = _design.Line(start: start, end: end, id: id, construction: isConstruction, centerline: isCenterline);
            cache.Register(sketchSegment, id, line);
            return line;
        }

        /// <summary>
        ///     Convert a SolidWorks SketchArc into a design arc or circle
        /// </summary>
        [SwFrom(typeof(SketchArc))]
        private static object ReadArc(object obj, SketchContext context, EntityCache cache)
        {
            SketchSegment sketchSegment = obj as SketchSegment;
            if (!(obj is SketchArc sketchArc) || sketchSegment == null) return null;

            string id = GetId(context.Doc, sketchSegment);

            SketchPoint centerPoint = sketchArc.GetCenterPoint2() as SketchPoint;

            if (centerPoint == null)
            {
                Log.Debug("Arc " + id + " has null center point, skipping");
                return null;
            }

            dynamic center = SwRegistry.FromSw(centerPoint, context, cache);
            // Only the radius passed to the model is converted. The circle test below compares the
            // raw length and raw radius, which share the same units.
            double radius = UnitConverter.ToMm(sketchArc.GetRadius());
            bool isConstruction = sketchSegment.ConstructionGeometry;

            dynamic arc;

            SketchPoint startPoint = sketchArc.GetStartPoint2() as SketchPoint;
            SketchPoint endPoint = sketchArc.GetEndPoint2() as SketchPoint;

            // Both endpoints are required even for a full circle, so an arc without endpoints is
            // skipped before the circle check.
            if (startPoint == null || endPoint == null)
            {
                Log.Debug("Arc " + id + " has null endpoints, skipping");
                return null;
            }

            double pathLength = sketchSegment.GetLength();
            double fullCircumference = 2 * Math.PI * sketchArc.GetRadius();
            // A relative tolerance of 1e-6 is used. For a raw radius of 0.01, the circumference is
            // about 0.0628319 and the tolerance is about 6.28e-8. A zero radius fails the first
            // test and is treated as an arc.
            if (fullCircumference > 0 && Math.Abs(pathLength - fullCircumference) < fullCircumference * 1e-6)
            {
                arc = _design.Circle(center: center,
                                     radius: radius,
                                     id: id,
                                     construction: isConstruction);
            }
            else
            {
                // For a clockwise arc the endpoints are swapped, so start to end runs the opposite
                // way round.
                bool isClockwise = IsArcClockwise(sketchArc);
                dynamic start = SwRegistry.FromSw(isClockwise ? endPoint : startPoint, context, cache);
                dynamic finish = SwRegistry.FromSw(isClockwise ? startPoint : endPoint, context, cache);

                arc = _design.Arc(
                    center: center, start: start, end: finish,
                    radius: radius, id: id, construction: isConstruction
                );
            }
            cache.Register(sketchSegment, id, arc);
            return arc;
        }

        /// <summary>
        ///     Whether or not a SolidWorks Sketch Arc is clockwise or not
        /// </summary>
        /// <param name="sketchArc">a SolidWorks SketchArc</param>
        private static bool IsArcClockwise(SketchArc sketchArc)
        {
            return sketchArc.GetRotationDir() == SwConstants.ROTATION_DIR_CW;
        }

        /// <summary>
        /// Read on every use, so each handler call fetches the current DesignModule.Design.
        /// </summary>
        private static dynamic _design => DesignModule.Design;
    }
}
