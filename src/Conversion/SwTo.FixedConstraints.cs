/*
 * Walks the design sketch's curves and then its points under one Python GIL lock. Each item
 * flagged fixed is turned into its native sketch entity through the shared context and cache, then
 * given a fixed constraint. Successful constraints are counted for a debug log.
 */
using Fennetec.Addin.SW.Python;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwTo
    {
        /// <summary>
        /// Apply FIXED constraints for all geometry marked fixed in the design sketch.
        /// </summary>
        private static void CreateSketchFixedConstraints(dynamic designSketch,
            SketchContext context, EntityCache cache)
        {
            // Every access to the dynamic Python objects, including values() and the attribute
            // reads, happens while the GIL is held.
            using (Py.GIL())
            {
                int fixedApplied = 0;

                foreach (dynamic curve in Builtins.list(designSketch.curves.values()))
                    if (PyObjectExtensions.GetAttrBool((PyObject)curve, "fixed"))
                    {
                        dynamic seg = SwRegistry.ToSw(curve, context, cache);
                        // A null conversion or a false result from SelectAndConstrain is skipped
                        // without counting.
                        if (seg != null && SelectAndConstrain(new object[] { seg }, SG_FIXED, context))
                            fixedApplied++;
                    }

                foreach (dynamic point in Builtins.list(designSketch.points.values()))
                    if (PyObjectExtensions.GetAttrBool((PyObject)point, "fixed"))
                    {
                        dynamic sp = SwRegistry.ToSw(point, context, cache);
                        if (sp != null && SelectAndConstrain(new object[] { sp }, SG_FIXED, context))
                            fixedApplied++;
                    }

                // When nothing was applied, nothing is logged.
                if (fixedApplied > 0)
                    Log.Debug($"Applied {fixedApplied} fixed constraints");
            }
        }
    }
}
