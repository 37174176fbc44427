/*
 * Test helpers that move a sketch between the SolidWorks document and the Python design model and
 * inspect the result. AddLinesFromExistingCenter reads the active sketch into the design model. It
 * then writes two new lines back through SketchIO, reusing the EntityCache filled by that read.
 * LineEndingAt, IsConnected and PointId query the CAD sketch directly, matching points by their
 * two-part ID. DescribeRelations turns relations into text for assertion messages, and Lines
 * filters a design sketch's curves down to its lines.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using Fennetec.Addin.SW.Conversion;
using static Fennetec.Addin.SW.Python.SolidWorksAdapter;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        // ---- helpers -------------------------------------------------------

        static void AddLinesFromExistingCenter(SketchFixture fixture, string token)
        {
            // Every Python object here is created and used while the GIL is held, so the whole
            // read-and-add sequence stays inside this block.
            using (Py.GIL())
            {
                dynamic design = Py.Import("design.design");
                // The same cache goes to both Read and AddEntity, so a new line can start at the
                // centre point object returned by the read.
                EntityCache entityCache = new EntityCache();
                dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, fixture, entityCache);
                dynamic center = null;

                // If the sketch holds several circles, the last one found supplies the centre.
                foreach (dynamic entity in designSketch.curves.values())
                    if ((string) entity.__class__.__name__ == "Circle")
                        center = entity.center;

                Assert.That(center, Is.Not.Null, "Expected the circle in the read sketch");

                // Two lines are drawn from the centre, ending at (70, 30) and (30, 70), with end
                // point ids "right-end" and "up-end".
                foreach (var end in new[] { new { name = "right", x = 70.0, y = 30.0 },
                                              new { name = "up", x = 30.0, y = 70.0 }})
                {
                    dynamic line = design.Line(id: end.name,
                        start: center, end: design.Point(id: end.name + "-end", x: end.x, y: end.y, z: 0));

                    Assert.That(SketchIO.AddEntity(line, token, entityCache),
                        Is.Not.Null, "The " + end.name + " line should be added");
                }
            }
        }

        /// <summary>
        /// The line in the active sketch whose end point lies at the given position.
        /// </summary>
        static SketchLine LineEndingAt(SketchFixture fixture, double x, double y)
        {
            // A null segment array becomes an empty loop, so the method returns null.
            foreach (object item in fixture.ActiveSketch.GetSketchSegments() as object[] ?? new object[] {})
            {
                SketchLine line = item as SketchLine;
                if (line == null)
                    continue;

                SketchPoint end = line.GetEndPoint2() as SketchPoint;
                // X and Y must each match within 1e-9, and Z is not compared; the first matching
                // line is returned.
                if (end != null && Math.Abs(end.X - x) < 1e-9 &&
                    Math.Abs(end.Y - y) < 1e-9)
                    return line;
            }
            return null;
        }

        static bool IsConnected(SketchFixture fixture, SketchPoint a, SketchPoint b)
        {
            // Two points with the same ID count as joined even without a relation.
            if (PointId(a) == PointId(b))
                return true;

            foreach (SketchRelation relation in fixture.GetDistinctRelations())
            {
                int type = relation.GetRelationType();
                // Only relations whose type code is 9 or 42 can join two points; all others are
                // skipped.
                if (type != 9 && type != 42)
                    continue;

                HashSet<string> ids = new HashSet<string>();
                foreach (object entity in relation.GetEntities() as object[] ?? new object[] {})
                {
                    SketchPoint point = entity as SketchPoint;
                    if (point != null)
                        ids.Add(PointId(point));
                }

                // Both points must appear in one relation, and entities that are not sketch points
                // are ignored.
                if (ids.Contains(PointId(a)) && ids.Contains(PointId(b)))
                    return true;
            }
            return false;
        }

        static string PointId(SketchPoint point)
        {
            // The ID's first two elements are joined with a hyphen, so {3, 7} gives "3-7".
            Array id = (Array) point.GetID();
            return string.Format("{0}-{1}", id.GetValue(0), id.GetValue(1));
        }

        static string DescribeRelations(SketchFixture fixture)
        {
            List<string> rows = new List<string>();
            foreach (SketchRelation relation in fixture.GetDistinctRelations())
            {
                List<string> entities = new List<string>();
                foreach (object entity in relation.GetEntities() as object[] ?? new object[] {})
                    entities.Add(entity is SketchPoint ? "point " + PointId((SketchPoint) entity)
                                                      : entity?.GetType().Name ?? "null");
                rows.Add(string.Format("type {0} [{1}]", relation.GetRelationType(),
                    string.Join(", ", entities)));
            }
            // Returns "none" when there are no relations, so a failure message always has text
            // here.
            return rows.Count == 0 ? "none" : string.Join("; ", rows);
        }

        static List<object> Lines(dynamic sketch)
        {
            List<object> lines = new List<object>();

            // The Python class name must be exactly "Line".
            foreach (dynamic entity in sketch.curves.values())
                if ((string) entity.__class__.__name__ == "Line")
                    lines.Add(entity);

            return lines;
        }
    }
}
