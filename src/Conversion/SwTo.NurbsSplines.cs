/*
 * Two converters, registered through the SwTo attribute under the source type names, turn a Python
 * sketch entity into a spline segment. Both hand curve data to CreateNurbsSplineFromData, then
 * pass the segment and source to SetConstruction, and return null when data or segment is missing.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Python.Runtime;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwTo
    {
        /// <summary>
        /// Create a spline from the FixedSpline's nurbs geometry.
        /// </summary>
        [SwTo("FixedSpline")]
        static object CreateFixedSpline(dynamic fixedSpline, SketchContext context, EntityCache cache)
        {
            // The GIL stays held from the first attribute read until return, because every step
            // touches the Python object.
            using (Py.GIL())
            {
                dynamic nurbs = fixedSpline.nurbs_geometry;
                if (nurbs == null)
                {
                    Fennetec.Addin.SW.Log.Debug("FixedSpline has no nurbs_geometry");
                    return null;
                }

                // The nested nurbs_geometry object is passed here, not the FixedSpline itself.
                dynamic seg = CreateNurbsSplineFromData(nurbs, context);
                if (seg == null)
                {
                    return null;
                }

                SetConstruction(seg, fixedSpline);
                return seg;
            }
        }

        /// <summary>
        /// Create a spline from the NURBSCurve's nurbs data.
        /// </summary>
        [SwTo("NurbsCurve")]
        static object CreateNurbsSpline(dynamic nurbsCurve, SketchContext context, EntityCache cache)
        {
            using (Py.GIL())
            {
                // A NurbsCurve carries its own curve data, so the entity itself goes to the shared
                // builder.
                dynamic seg = CreateNurbsSplineFromData(nurbsCurve, context);
                if (seg == null)
                {
                    return null;
                }

                SetConstruction(seg, nurbsCurve);
                return seg;
            }
        }
    }
}
