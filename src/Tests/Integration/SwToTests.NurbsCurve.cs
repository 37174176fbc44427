/*
 * Builds a design through the scripting module with four control points and a clamped cubic curve
 * that uses them. It then converts the design with SwTo.Add into the fixture's open sketch and
 * counts the spline segments that result. The Python lists are built while the Python lock is
 * held, and the design's sketch object is used after the module scope ends.
 */
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration;

/// <summary>
/// Integration tests for the SwTo static class API.
/// Verifies that sketch creation methods produce the expected SolidWorks entities.
/// </summary>
public partial class SwToTests
{

    [Test]
    public void CreateNurbsCurve_CreatesApproximateSpline()
    {
        using var fixture = new SketchFixture(_swApp);

        dynamic sketch;

        using (var dm = DesignModule.Acquire())
        {
            // The sketch is declared outside the using block so it can be handed to SwTo.Add after
            // the module is released.
            sketch = dm.Module.Sketch();

            // Create control points
            dynamic cp0 = dm.Module.Point(id: "cp0", x: 0, y: 0, z: 0);
            dynamic cp1 = dm.Module.Point(id: "cp1", x: 25, y: 50, z: 0);
            dynamic cp2 = dm.Module.Point(id: "cp2", x: 75, y: 50, z: 0);
            dynamic cp3 = dm.Module.Point(id: "cp3", x: 100, y: 0, z: 0);

            sketch.add(cp0);
            sketch.add(cp1);
            sketch.add(cp2);
            sketch.add(cp3);

            // Building PyList and PyFloat objects and casting to PyObject need the Python global
            // interpreter lock held.
            using (Py.GIL())
            {
                // Clamped cubic NURBS
                var controlPoints = new PyList();
                controlPoints.Append((PyObject)cp0);
                controlPoints.Append((PyObject)cp1);
                controlPoints.Append((PyObject)cp2);
                controlPoints.Append((PyObject)cp3);

                // Eight knots equal four control points plus degree 3 plus 1. Repeating 0 and 1
                // four times clamps the curve so it starts at cp0 and ends at cp3, forming a
                // single cubic span.
                var knots = new PyList();
                knots.Append(new PyFloat(0));
                knots.Append(new PyFloat(0));
                knots.Append(new PyFloat(0));
                knots.Append(new PyFloat(0));
                knots.Append(new PyFloat(1));
                knots.Append(new PyFloat(1));
                knots.Append(new PyFloat(1));
                knots.Append(new PyFloat(1));

                dynamic nurbs1 = dm.Module.NurbsCurve(
                    id: "nurbs1",
                    control_points: controlPoints,
                    degree: 3,
                    knots: knots,
                    is_periodic: false,
                    is_rational: false,
                    weights: null
                );
                sketch.add(nurbs1);
            }
        }

        var cache = new EntityCache();

        SwTo.Add(sketch, fixture, cache);

        // The cast yields null when there are no segments, which leaves the count at zero and
        // fails the assertion.
        var segments = fixture.ActiveSketch.GetSketchSegments() as object[];
        int splineCount = 0;
        if (segments != null)
        {
            foreach (object item in segments)
            {
                var segment = item as SketchSegment;
                // This GetType is the SketchSegment method that returns the segment kind as an
                // int, not object.GetType.
                if (segment != null && segment.GetType() == (int)swSketchSegments_e.swSketchSPLINE)
                {
                    splineCount++;
                }
            }
        }

        // Only spline-kind segments are counted, so any other segments in the sketch do not change
        // the result.
        Assert.That(splineCount, Is.EqualTo(1), "Expected 1 spline from NurbsCurve");
    }
}
