/*
 * Builds a clamped quadratic spline through three points as a Python-side design model and
 * converts it with SwTo.Add into the fixture's active sketch. It then counts the spline segments
 * there. The model objects are created inside the DesignModule scope, and the Python lists inside
 * a GIL block. Conversion and checking run after both scopes close, using the dynamic sketch
 * captured inside them.
 */
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {

        [Test]
        public void CreateFixedSpline_CreatesApproximateSpline()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Create a curved path Python side
                dynamic sketch;
                using (var design = DesignModule.Acquire())
                {
                    sketch = design.Module.Sketch();
                    var cp0 = design.Module.Point(id: "cp0", x: 0, y: 0, z: 0);
                    var cp1 = design.Module.Point(id: "cp1", x: 50, y: 75, z: 0);
                    var cp2 = design.Module.Point(id: "cp2", x: 100, y: 0, z: 0);

                    sketch.add(cp0);
                    sketch.add(cp1);
                    sketch.add(cp2);

                    // Curved path
                    using (Py.GIL())
                    {
                        var controlPoints = new PyList();
                        controlPoints.Append((PyObject)cp0);
                        controlPoints.Append((PyObject)cp1);
                        controlPoints.Append((PyObject)cp2);

                        // Six knots for three control points at degree 2 (3 + 2 + 1). The triple 0
                        // and triple 1 clamp the curve so it starts at cp0 and ends at cp2, while
                        // cp1 pulls it toward y = 75 without passing through it.
                        var knots = new PyList();
                        knots.Append(new PyFloat(0.0));
                        knots.Append(new PyFloat(0.0));
                        knots.Append(new PyFloat(0.0));
                        knots.Append(new PyFloat(1.0));
                        knots.Append(new PyFloat(1.0));
                        knots.Append(new PyFloat(1.0));

                        // The curve is non-rational, so no weights are passed.
                        var nurbs = design.Module.NurbsCurve(id: "nurbs_inner", control_points: controlPoints, degree: 2, knots: knots, is_periodic: false, is_rational: false, weights: null);
                        var fixedSpline = design.Module.FixedSpline(id: "fixed1", nurbs_geometry: nurbs);

                        sketch.add(fixedSpline);
                    }
                }

                // A fresh EntityCache is passed in.
                SwTo.Add(sketch, fixture, new EntityCache());

                // Check if it successfully created the approximate curve (usually 1 spline segment)
                var segments = fixture.ActiveSketch.GetSketchSegments() as object[];
                int splineCount = 0;
                if (segments != null)
                {
                    foreach (var segObj in segments)
                    {
                        var seg = segObj as SketchSegment;
                        // This GetType is the SolidWorks segment-type code, not the .NET type.
                        // Points and lines in the sketch are skipped, so only spline segments are
                        // counted.
                        if (seg != null && seg.GetType() == (int)swSketchSegments_e.swSketchSPLINE)
                        {
                            splineCount++;
                        }
                    }
                }
                
                // Zero means the spline was not converted; more than one means it was split.
                Assert.That(splineCount, Is.EqualTo(1), "Expected 1 spline from FixedSpline");
            }
        }
    }
}
