/*
 * Converts a Python sketch design into SolidWorks sketch geometry. Point coordinates come from the
 * Python x and y attributes, are converted with ToMeters, and get a zero z. Each segment
 * SolidWorks returns takes its construction flag from its Python entity. Direction angles are
 * computed from an optional start and end pair. CreateSketchEntities holds the Python GIL
 * throughout: it first gathers the ids of entities that pattern, offset and polygon constraints
 * produce, then creates the points, curves, constraints and dimensions inside one batch-mode scope.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;
using Python.Runtime;
using Fennetec.Addin.SW;
using Fennetec.Addin.SW.Python;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Converts Python model objects into SolidWorks modeling API calls.
    /// </summary>
    public static partial class SwTo
    {
        /// <summary>
        /// Static cache for the Python builtins module, shared by all calls and filled only by the
        /// Builtins getter.
        /// </summary>
        private static PyObject _builtins;

        /// <summary>
        /// Converts a Python 2D point to a tuple in meters with a zero z coordinate.
        /// </summary>
        /// <param name="point">Python object representing a 2D point.</param>
        private static (double, double, double) PointToMeters2D(
            object point)
        {
            dynamic pt = point;
            // Only x and y go through ToMeters; z is always 0, so every point lies in the sketch
            // plane.
            return (ToMeters(pt.x), ToMeters(pt.y), 0);
        }

        /// <summary>
        /// A sketch entity is to be a construction entity if its python counterpart is construction.
        /// </summary>
        /// <param name="segment">Returned from creating entity in SW.</param>
        /// <param name="entity">Python entity whose info used to create entity in SW.</param>
        private static void SetConstruction(
            object segment,
            object entity)
        {
            // Any other result, including null, is only logged: no exception is thrown and the
            // construction flag stays as SolidWorks set it.
            if (segment is SketchSegment sketchSegment)
            {
                sketchSegment.ConstructionGeometry =
                    ((PyObject)entity).GetAttrBool("construction");
            }
            else
            {
                Log.Warn("SetConstruction: segment is " +
                    (segment?.GetType().Name ?? "null") +
                    ", not SketchSegment");
            }
        }

        /// <summary>
        /// Extract the absolute direction in radians from a Python
        /// DirectionAngleSpec-like object.
        /// </summary>
        private static double DirectionAngle(
            object spec,
            double defaultAngle)
        {
            dynamic directionSpec = spec;
            dynamic directionLine = directionSpec.direction;
            PyObject directionObject = directionLine as PyObject;
            // When direction is None, or is not a PyObject, defaultAngle is returned unchanged.
            if (directionObject != null && !directionObject.IsNone())
            {
                dynamic start = directionLine.start;
                dynamic end = directionLine.end;
                double startX = (double)start.x;
                double startY = (double)start.y;
                double endX = (double)end.x;
                double endY = (double)end.y;
                // Atan2 returns a value in (-pi, pi]. For example, start (0,0) and end (0,1) give
                // pi/2, start (1,0) and end (0,0) give pi, and equal points give 0.
                return Math.Atan2(endY - startY, endX - startX);
            }
            else { return defaultAngle; }
        }

        /// <summary>
        /// The Python builtins module, imported on first use.
        /// </summary>
        private static dynamic Builtins
        {
            get
            {
                // The import runs only on the first read; later reads return the cached module.
                if (_builtins == null)
                {
                    _builtins = Py.Import("builtins");
                }

                return _builtins;
            }
        }

        /// <summary>
        /// Creates a complete sketch using the information in the provided Python design sketch.
        /// </summary>
        /// <param name="designSketch">Python design sketch whose entities are created.</param>
        /// <param name="context">The sketch context the entities are created in.</param>
        /// <param name="cache">Python entity cache: link for python and C# 3d models.</param>
        [SwTo("Sketch")]
        private static object CreateSketchEntities(
            dynamic designSketch,
            SketchContext context,
            EntityCache cache)
        {
            // The set is filled from the constraints before any geometry is created, so curve
            // creation sees every id to skip.
            HashSet<string> autoGeneratedSegToIgnore = new HashSet<string>();
            using (Py.GIL())
            {
                // Collect entity IDs that belong to pattern, offset and polygon constraints so
                // we can skip them and let those constraints' converters create them.
                CollectAutoGeneratedIds(designSketch, autoGeneratedSegToIgnore);

                // All creation runs inside one batch scope, in a fixed order: points and curves
                // first, then constraints and dimensions.
                using (new BatchModeScope(context.SketchManager))
                {
                    CreateSketchPoints(designSketch, context, cache);
                    CreateSketchCurves(designSketch, context, cache,
                        autoGeneratedSegToIgnore);
                    CreateSketchFixedConstraints(designSketch, context, cache);
                    CreateSketchConstraints(designSketch, context, cache);
                    CreateSketchDimensions(designSketch, context, cache);
                }

                Log.Debug("Created geometry from design.Sketch");
            }

            // Returns the same context that was passed in, not a new object.
            return context;
        }
    }
}
