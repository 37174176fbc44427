/*
 * Builds a sketch in the Python design module with two parallel lines and an offset constraint
 * that names the first line as parent and the second as child. SwTo.Add then writes it into the
 * fixture's live sketch. The test counts line segments and offset-typed relations there, then
 * reads the sketch back through SwFrom.Read and inspects the constraints of the Python module that
 * comes back. The write must finish before segments and relations are queried, and the Python list
 * building and read-back inspection run under Py.GIL.
 */
using System;
using System.Collections.Generic;
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        [Test]
        public void CreateOffsetConstraint_CreatesOffsetCurve()
        {
            const int OffsetRelationType = 47;

            // The fixture supplies the active sketch and its distinct relations, which both the
            // write and every check below rely on.
            using (var fixture = new SketchFixture(_swApp))
            {
                dynamic sketch;

                using (var m = DesignModule.Acquire())
                {
                    sketch = m.Module.Sketch();

                    // Points p1 and p2 give the parent line along y = 0, from x 0 to 100.
                    dynamic p1 = m.Module.Point(id: "p1", x: 0, y: 0, z: 0);
                    dynamic p2 = m.Module.Point(id: "p2", x: 100, y: 0, z: 0);
                    sketch.add(p1);
                    sketch.add(p2);
                    dynamic sourceLine = m.Module.Line(id: "source_line", start: p1, end: p2);
                    sketch.add(sourceLine);

                    // Placing p3 and p4 at y = -25 makes the child line parallel to the parent at
                    // exactly the 25.0 distance passed to the constraint below.
                    dynamic p3 = m.Module.Point(id: "p3", x: 0, y: -25, z: 0);
                    dynamic p4 = m.Module.Point(id: "p4", x: 100, y: -25, z: 0);
                    sketch.add(p3);
                    sketch.add(p4);
                    dynamic childLine = m.Module.Line(id: "child_line", start: p3, end: p4);
                    sketch.add(childLine);

                    // PyList construction and Append act directly on Python objects, so they run
                    // while holding the interpreter lock.
                    using (Py.GIL())
                    {
                        // Parents and children are single-element Python lists, which is why the
                        // read-back expects a length of 1 for each.
                        var parents = new PyList();
                        parents.Append((PyObject)sourceLine);
                        var children = new PyList();
                        children.Append((PyObject)childLine);
                        var offset = m.Module.OffsetConstraint(
                            id: "offset1",
                            parents: parents,
                            children: children,
                            dimension: null,
                            distance: 25.0,
                            topology_matched: true);
                        sketch.add(offset);
                    }
                }

                // Writing uses a fresh cache, and the read-back below gets its own new cache, so
                // the two do not share one.
                var cache = new EntityCache();
                SwTo.Add(sketch, fixture, cache);

                var segs = fixture.ActiveSketch.GetSketchSegments() as object[];
                int lines = 0;
                // If the sketch returns no segment array, the count stays 0 and the assertion
                // below fails.
                if (segs != null)
                {
                    foreach (object s in segs)
                    {
                        var seg = s as SketchSegment;
                        // Only line-type segments are counted, so points and other segment kinds
                        // do not affect the expected total of 2.
                        if (seg != null && ((ISketchSegment)seg).GetType() == (int)swSketchSegments_e.swSketchLINE)
                            lines++;
                    }
                }
                // Expect 2 lines: source + offset
                Assert.That(lines, Is.EqualTo(2), "Expected 2 lines (source + offset)");

                // Each relation's type is compared with OffsetRelationType, and exactly one must
                // match.
                var rels = fixture.GetDistinctRelations();
                int offsetRelCount = 0;
                foreach (SketchRelation r in rels)
                {
                    if (r.GetRelationType() == OffsetRelationType)
                    {
                        offsetRelCount++;
                    }
                }
                Assert.That(offsetRelCount, Is.EqualTo(1), "Offset creates 1 offset relation between source and offset lines");

                // Read back and verify we can see the offset pair.
                dynamic readBack = SwFrom.Read(fixture.ActiveSketch, fixture, new EntityCache());
                using (Py.GIL())
                {
                    dynamic builtins = Py.Import("builtins");
                    // constraints is read as a mapping, so its values are copied into a Python
                    // list to index them by position.
                    dynamic constraints = builtins.list(readBack.constraints.values());
                    var offsets = new List<object>();
                    for (int i = 0; i < (int)builtins.len(constraints); i++)
                    {
                        // Matching is by Python class name, so only objects whose class is named
                        // exactly OffsetConstraint are kept.
                        if ((string)constraints[i].__class__.__name__ == "OffsetConstraint")
                            offsets.Add(constraints[i]);
                    }
                    Assert.That(offsets.Count, Is.EqualTo(1), "Read back as one OffsetConstraint");
                    dynamic offsetConstraint = offsets[0];
                    Assert.That((int)builtins.len(offsetConstraint.parents), Is.EqualTo(1));
                    Assert.That((int)builtins.len(offsetConstraint.children), Is.EqualTo(1));
                    Assert.That((double)offsetConstraint.distance, Is.EqualTo(25.0).Within(1e-6));
                    Assert.That((double)offsetConstraint.parents[0].start.y, Is.EqualTo(0.0).Within(1e-6), "The source line is the parent");
                    // Math.Abs accepts the child at y = 25 or y = -25, so only its distance from
                    // the parent at y = 0 is fixed, not its side.
                    Assert.That(Math.Abs((double)offsetConstraint.children[0].start.y), Is.EqualTo(25.0).Within(1e-6), "The offset line is the child");
                }
            }
        }
    }
}
