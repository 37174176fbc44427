/*
 * Finds sketch points whose colour equals an integer user preference from the application,
 * returning their coordinates as Point values. The context overload validates the sketch, skips
 * fully constrained sketches, then filters points by colour. The string overload resolves a token
 * and delegates to it. Failures are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using Fennetec.Addin.SW.Common;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    public static class SwFromDof
    {
        private const int UnderdefinedSketchColorPreference = 116;

        /// <summary>
        /// All points in the sketch that are still under‑defined,
        /// i.e. drawn in the editor's under‑defined sketch colour.
        /// Early‑exits when the sketch is fully constrained.
        /// </summary>
        public static List<Point> ReadUnderconstrainedPoints(SketchContext context)
        {
            var output = new List<Point>();
            try
            {
                var sketch = context?.Sketch as Sketch;
                if (sketch == null) return output;
                if (sketch.GetConstrainedStatus() == (int)swConstrainedStatus_e.swFullyConstrained)
                    return output;   // nothing under‑constrained
                // The preference is read once and reused as the comparison colour for every point.
                int underdefinedColor = context.App.GetUserPreferenceIntegerValue(UnderdefinedSketchColorPreference);
                object[] raw = sketch.GetSketchPoints2() as object[];
                if (raw == null) return output;
                foreach (object item in raw)
                {
                    var sp = item as SketchPoint;
                    if (sp == null) continue;
                    int col;
                    // A point whose Color read throws is skipped, so one bad point neither ends
                    // the loop nor reaches the outer catch.
                    try { col = sp.Color; } catch { continue; }
                    if (col == underdefinedColor)
                        output.Add(new Point(sp.X, sp.Y, sp.Z));
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and output keeps points added before the failure, so
                // callers may get a partial list.
                Log.Error($"SwFromDof.ReadUnderconstrainedPoints failed: {ex.Message}");
            }
            return output;
        }

        /// <summary>
        /// Convenience wrapper that resolves the token then calls the overload above.
        /// Returns an empty list when the token is no longer valid.
        /// </summary>
        public static List<Point> ReadUnderconstrainedPoints(string sketchToken)
        {
            var ctx = SketchContextRegistry.Get(sketchToken);
            // A token the registry cannot resolve yields a fresh empty list, the same result as a
            // missing sketch.
            return ctx != null ? ReadUnderconstrainedPoints(ctx) : new List<Point>();
        }
    }
}
