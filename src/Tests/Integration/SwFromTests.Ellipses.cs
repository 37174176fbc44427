/*
 * Draws an ellipse or elliptical arcs in a live sketch, reads them with SwFrom.Read into Python
 * curve objects and checks them under the Python GIL. Points are drawn in metres and the read
 * values are expected in millimetres, so 0.050 comes back as 50.0.
 */
using System;
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration
{
	public partial class SwFromTests
	{
		[Test]
		public void ReadSketch_Ellipse_HasCenterRadiiAndAxis()
		{
			using var fx = new SketchFixture(_swApp);
			// The major axis end lies 0.030 along 30° and the minor axis end lies 0.015 along the
			// perpendicular (-sin, cos), giving radii 30 and 15.
			double angle = 30.0 * Math.PI / 180.0;
			double cos = Math.Cos(angle);
			double sin = Math.Sin(angle);
			fx.SketchMgr.CreateEllipse(
				0.050, 0.050, 0.0,
				0.050 + 0.030 * cos, 0.050 + 0.030 * sin, 0.0,
				0.050 - 0.015 * sin, 0.050 + 0.015 * cos, 0.0);

			dynamic designSketch = SwFrom.Read(fx.ActiveSketch, fx, new EntityCache());

			Assert.That(GetCurveTypes(designSketch), Is.EqualTo(new[] { "Ellipse" }));
			// The GIL must be held while the dynamic Python objects are accessed.
			using var _ = Py.GIL();
			var ellipse = GetFirstCurve(designSketch);
			Assert.That((double)ellipse.center.x, Is.EqualTo(50.0).Within(1e-6));
			Assert.That((double)ellipse.center.y, Is.EqualTo(50.0).Within(1e-6));
			Assert.That((double)ellipse.major_radius, Is.EqualTo(30.0).Within(1e-6));
			Assert.That((double)ellipse.minor_radius, Is.EqualTo(15.0).Within(1e-6));
			// These terms form the dot product of the read axis with (cos 30°, sin 30°), which is
			// ±1 when a unit axis points either way along that line.
			double majorX = (double)ellipse.major_axis.x * cos;
			double majorY = (double)ellipse.major_axis.y * sin;
			Assert.That(Math.Abs(majorX + majorY), Is.EqualTo(1.0).Within(1e-6), "The major axis should lie at 30 degrees");
		}

		[Test]
		public void ReadSketch_CounterclockwiseEllipticalArc_KeepsItsEnds()
		{
			AssertEllipticalArcReads(
				directionToCreate: 1,
				expectedStart: (x: 80.0, y: 50.0),
				expectedEnd: (x: 50.0, y: 65.0));
		}

		[Test]
		public void ReadSketch_ClockwiseEllipticalArc_SwapsItsEnds()
		{
			// The arc is drawn clockwise, and its ends are expected to come back as the
			// counterclockwise test's two points, exchanged.
			AssertEllipticalArcReads(
				directionToCreate: -1,
				expectedStart: (x: 50.0, y: 65.0),
				expectedEnd: (x: 80.0, y: 50.0));
		}
	}
}
