/*
 * Builds a one-ellipse sketch through Solve, takes the first curve of the first result group that
 * has any, and checks that it is closed, lies on the ellipse and reaches all four axis ends. The
 * rotated test projects each point onto the tilted axes itself. Centers and radii are converted
 * with UnitConverter.ToMeters before they are compared with the drawn points.
 */
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;
using System;
using System.Linq;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
  public partial class CalculatorCurveTests
  {
    [Test]
    public void CalculateGeometry_Ellipse_DrawsTheWholeEllipse()
    {
      using (var fixture = new SketchFixture(_swApp))
      {
        var groups = Solve(fixture, data => data.Ellipse(
          id: "ell1",
          center: data.Point(id: "c1", x: 0.0, y: 0.0, z: 0.0),
          major_axis: data.Vector(x: 1.0, y: 0.0, z: 0.0),
          major_radius: 50.0,
          minor_radius: 25.0), "test-ellipse");

        // First throws when no group has curves, so an empty result fails here, and the Count
        // guard keeps Curves[0] in range.
        TessellatedCurve curve = groups.First(g => g.Curves.Count > 0).Curves[0];

        Assert.That(curve.IsClosed, Is.True, "A full ellipse should draw closed");

        AssertOnEllipse(curve, 50.0, 25.0);

        double a = UnitConverter.ToMeters(50.0);
        double b = UnitConverter.ToMeters(25.0);

        // Drawn points need not land exactly on an axis end, so each extreme only has to come
        // within 1% of its radius; a partial arc would fall short on one side.
        double buffer = 0.99;
        Assert.That(curve.Points.Max(p => p.X), Is.GreaterThan(a * buffer));
        Assert.That(curve.Points.Min(p => p.X), Is.LessThan(-a * buffer));
        Assert.That(curve.Points.Max(p => p.Y), Is.GreaterThan(b * buffer));
        Assert.That(curve.Points.Min(p => p.Y), Is.LessThan(-b * buffer));
      }
    }

    [Test]
    public void CalculateGeometry_RotatedEllipse_DrawsTheWholeEllipse()
    {
      // Rotate the major axis so the ellipse is not axis-aligned.
      double angle = Math.PI / 6.0;
      // At 30 degrees, ux is about 0.866 and uy is 0.5, so the direction already has length 1.
      double ux = Math.Cos(angle);
      double uy = Math.Sin(angle);

      using (var fixture = new SketchFixture(_swApp))
      {
        var groups = Solve(fixture, data => data.Ellipse(
          id: "ell1",
          center: data.Point(id: "c1", x: 10.0, y: 5.0, z: 0.0),
          major_axis: data.Vector(x: ux, y: uy, z: 0.0),
          major_radius: 50.0,
          minor_radius: 25.0), "test-rotated-ellipse");

        TessellatedCurve curve = groups.First(g => g.Curves.Count > 0).Curves[0];

        Assert.That(curve.IsClosed, Is.True, "A full ellipse should draw closed");

        // For every output point, its distance along the rotated major axis and
        // minor axis relative to center should satisfy the ellipse equation.
        double cx = UnitConverter.ToMeters(10.0);
        double cy = UnitConverter.ToMeters(5.0);
        double a = UnitConverter.ToMeters(50.0);
        double b = UnitConverter.ToMeters(25.0);

        var alongMajor = new System.Collections.Generic.List<double>();
        var alongMinor = new System.Collections.Generic.List<double>();
        foreach (Common.Point p in curve.Points)
        {
          double dx = p.X - cx;
          double dy = p.Y - cy;
          // These are dot products with the unit major axis and with its +90 degree perpendicular;
          // the point center + a·(ux, uy) gives major = a and minor = 0, which sums to exactly 1.
          double major = dx * ux + dy * uy;
          double minor = -dx * uy + dy * ux;
          Assert.That(
              (major * major) / (a * a) + (minor * minor) / (b * b),
              Is.EqualTo(1.0).Within(1e-6), $"Point {Mm(p)} should be on the ellipse");
          // The axis ends are checked in the rotated frame because the raw X and Y extremes do not
          // equal a or b.
          alongMajor.Add(major);
          alongMinor.Add(minor);
        }

        Assert.That(alongMajor.Max(), Is.GreaterThan(a * 0.99), "major axis, + end");
        Assert.That(alongMajor.Min(), Is.LessThan(-a * 0.99), "major axis, - end");
        Assert.That(alongMinor.Max(), Is.GreaterThan(b * 0.99), "minor axis, + end");
        Assert.That(alongMinor.Min(), Is.LessThan(-b * 0.99), "minor axis, - end");
      }
    }
  }
}
