/*
 * Builds a regular hexagon in the Python design model, converts it into the SOLIDWORKS sketch held
 * by the fixture, and checks the result. The hexagon has a center point, six vertices, six closing
 * lines and a polygon constraint that ties them together. Conversion and the line count run after
 * the module scope ends, using the sketch object created inside it.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using Python.Runtime;
using Fennetec.Addin.SW.Conversion;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration;

public partial class SwToTests
{
    [Test]
    public void CreatePolygonConstraint_CreatesPolygon()
    {
        using var fixture = new SketchFixture(_swApp);

        // Create hexagon using PythonNET
        dynamic designSketch;

        using (var module = DesignModule.Acquire())
        {
            dynamic mod = module.Module;
            designSketch = mod.Sketch();
            dynamic center = mod.Point(id: "center", x: 0, y: 0, z: 0);

            designSketch.add(center);

            double radius = 50.0;
            var points = new List<object>();
            var lines = new List<object>();

            // Create 6 vertices
            for (int i = 0; i < 6; i++)
            {
                // Each step is pi/3 (60 degrees). At radius 50, i=0 gives (50, 0) and i=1 gives
                // (25, 43.3).
                double angle = i * Math.PI / 3;
                double x = radius * Math.Cos(angle);
                double y = radius * Math.Sin(angle);

                dynamic p = mod.Point(id: $"p{i}", x: x, y: y, z: 0);
                designSketch.add(p);
                points.Add(p);
            }

            // Create lines
            for (int i = 0; i < 6; i++)
            {
                // The modulo wraps the last edge: i=5 gives next=0, so line5 runs from p5 back to
                // p0 and closes the hexagon.
                int next = (i + 1) % 6;
                dynamic line = mod.Line(id: $"line{i}", start: points[i], end: points[next]);
                designSketch.add(line);
                lines.Add(line);
            }

            // Create polygon constraint
            using (Py.GIL())
            {
                // The Python lists are built while holding the GIL, so the constraint gets native
                // Python lists rather than .NET lists.
                var pyPoints = new global::Python.Runtime.PyList();
                foreach (dynamic p in points)
                {
                    // The cast unwraps each dynamic point to its PyObject so Append stores the
                    // Python object itself.
                    pyPoints.Append((global::Python.Runtime.PyObject)p);
                }
                var pyLines = new global::Python.Runtime.PyList();
                foreach (dynamic l in lines)
                {
                    pyLines.Append((global::Python.Runtime.PyObject)l);
                }
                dynamic polygon = mod.PolygonConstraint(
                    id: "polygon1",
                    center: center,
                    points: pyPoints,
                    lines: pyLines
                );
                designSketch.add(polygon);
            }
        }

        // Convert to SW
        var entityCache = new EntityCache();
        SwTo.Add(designSketch, fixture, entityCache);

        // Assert - verify polygon was created (6 lines)
        var sketch = fixture.ActiveSketch;
        var segments = sketch.GetSketchSegments() as object[];
        int lineCount = 0;

        // If the sketch has no segments the array is null and the count stays zero, so the
        // assertion fails instead of throwing.
        if (segments != null)
        {
            foreach (var seg in segments)
            {
                // Only straight-line segments are counted, so arcs or other segment types in the
                // sketch do not affect the expected count of six.
                if (seg is SketchSegment segment && ((ISketchSegment)segment).GetType() == (int)swSketchSegments_e.swSketchLINE)
                {
                    lineCount++;
                }
            }
        }

        Assert.That(lineCount, Is.EqualTo(6), "Expected 6 lines for hexagon");
    }
}
