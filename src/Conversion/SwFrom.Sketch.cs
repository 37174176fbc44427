/*
 * Converts a native sketch into a Python-side design sketch by running a fixed sequence of readers
 * that all fill one design object, passing the entity cache and a set of fixed entities
 * between them. Radial dimensions are sent to a diameter or radius reader, and anything dropped is
 * noted on the sketch's omission list. The order matters: patterns need the roles set while
 * relations are read, and fixed properties need the entities the fixed relations have marked.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion {

    public static partial class SwFrom {

        /// <summary>
        /// Record something we had to leave out of the logical sketch.
        /// </summary>
        /// <remarks>
        /// The note is appended to the Python sketch's own list of omissions.
        /// </remarks>
        internal static void RecordOmission(object designSketch, string what) {
            // A failed append is logged and swallowed, so writing a note can never abort the
            // conversion.
            try {
                ((dynamic)designSketch).read_omissions.append(what);
            } catch (Exception ex) {
                Log.Error(ex, "Could not note an omission on the sketch: " + what);
            }
        }

        #region Shared Dimension Helpers

        /// <summary>
        /// Read a radius or diameter dimension, whichever the sketch actually has.
        /// </summary>
        private static object ReadRadialOrDiametricCore(
            SketchContext context, EntityCache cache, IDisplayDimension dispDim,
            double value, dynamic textPosition, bool isDriving, string id) {
            // A diametric display is passed twice the read value, so a value of 5 becomes a
            // diameter of 10; otherwise the value goes to the radial reader unchanged.
            if (dispDim.Diametric)
                return ReadDiameterDimensionCore(context, cache, dispDim, value * 2, textPosition, isDriving, id);
            return ReadRadialDimensionCore(context, cache, dispDim, value, textPosition, isDriving, id);
        }

        /// <summary>
        /// Registers this reader for IDisplayDimension and hands the shared ReadDimension the
        /// diameter core.
        /// </summary>
        [SwFrom(typeof(IDisplayDimension), (int)swDimensionType_e.swDiameterDimension)]
        private static object ReadDiameterDimension(object swObj, SketchContext context, EntityCache cache) {
            return ReadDimension(swObj, context, cache, ReadDiameterDimensionCore);
        }

        #endregion

        #region Sketches

        [SwFrom(typeof(Sketch))]
        [SwFrom(typeof(ISketch))]
        private static object ReadSketch(object obj, SketchContext context, EntityCache cache) {
            // The counter is incremented before use, so the first sketch gets the id sketch_1.
            string sketchId = $"sketch_{++_sketchCounter}";
            Log.Debug($"Converting sketch: {sketchId}");
            // Every call on the design objects happens inside this scope, which is disposed on
            // return or on an exception.
            using (DesignModule.Acquire()) {
                dynamic designSketch = _design.Sketch(id: sketchId);

                // Track which entities fixed relations name, as the relations are read:
                HashSet<object> fixedEntities = new HashSet<object>();

                ReadPoints(context, designSketch, cache);
                ReadOrigin(context, designSketch, cache);
                ReadSegments(context, designSketch, cache);

                // Relations are read once and shared by the constraint, pattern, offset and smooth
                // readers.
                var relations = SketchRelations(context.Sketch);
                ReadConstraints(context, relations, designSketch, cache, fixedEntities);

                // And only now can patterns tell a mirror from a generic pair: each
                // instance's role is only decided right above, by the relation reads
                try { SwFromPattern.ReadPatterns(context, relations, designSketch, cache); }
                catch (Exception ex) {
                    // One failure drops all patterns, but the rest of the sketch still converts.
                    Log.Error(ex, "Dropped every native sketch pattern: grouping them threw");
                    RecordOmission(designSketch, "every native sketch pattern: grouping them threw");
                }

                ReadOffsetConstraints(context, relations, designSketch, cache);
                ReadSmoothConstraints(context, relations, designSketch, cache);
                // This step relies on ReadConstraints having already filled fixedEntities.
                ApplyFixedProperties(context, cache, fixedEntities);
                ReadDimensions(context, designSketch, cache);
                // Bounds are computed last, once every entity has been added.
                ComputeSketchBounds(designSketch);
                return designSketch;
            }
        }

        #endregion

    }
}
