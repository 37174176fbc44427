/*
 * Integration tests that create one sketch point at (0.05, 0.03) on the front, top or right plane
 * and check both its sketch-local coordinates and its model coordinates. Each test opens a
 * SketchFixture on the chosen plane, and GetModelCoordinates converts the point through the
 * inverse of the sketch's model-to-sketch transform. Sketch coordinates are expected to match the
 * input on every plane; only the model values differ.
 */
namespace Fennetec.Addin.SW.Tests.Integration.Sketch;

using NUnit.Framework;
using SolidWorks.Interop.sldworks;

[TestFixture]
[Category("Integration")]
public class SketchPointTests
{
    private readonly ISldWorks _swApp;

    public SketchPointTests(ISldWorks swApp)
    {
        _swApp = swApp;
    }

    [Test]
    public void SketchPoint_OnFrontPlane_HasCorrectSketchCoordinates()
    {
        using var fixture = new SketchFixture(_swApp, Plane.Front);

        // Coordinates passed to CreatePoint are sketch-local, so the sketch X, Y and Z asserts
        // below expect the same three numbers back within 0.0001.
        var point = fixture.SketchMgr.CreatePoint(0.05, 0.03, 0.0);
        Assert.That(point, Is.Not.Null, "Should create point");

        var skPt = point as ISketchPoint;
        Assert.That(skPt!.X, Is.EqualTo(0.05).Within(0.0001), "Sketch X");
        Assert.That(skPt.Y, Is.EqualTo(0.03).Within(0.0001), "Sketch Y");
        Assert.That(skPt.Z, Is.EqualTo(0.0).Within(0.0001), "Sketch Z");

        var sk = fixture.ActiveSketch as ISketch;
        // On the front plane sketch and model axes line up, so (0.05, 0.03, 0) is expected to come
        // back unchanged.
        var modelCoords = GetModelCoordinates(skPt, sk!);
        Assert.That(modelCoords[0], Is.EqualTo(0.05).Within(0.0001), "Model X");
        Assert.That(modelCoords[1], Is.EqualTo(0.03).Within(0.0001), "Model Y");
        Assert.That(modelCoords[2], Is.EqualTo(0.0).Within(0.0001), "Model Z");
    }

    [Test]
    public void SketchPoint_OnTopPlane_HasCorrectSketchCoordinates()
    {
        using var fixture = new SketchFixture(_swApp, Plane.Top);

        var point = fixture.SketchMgr.CreatePoint(0.05, 0.03, 0.0);
        Assert.That(point, Is.Not.Null, "Should create point");

        var skPt = point as ISketchPoint;
        Assert.That(skPt!.X, Is.EqualTo(0.05).Within(0.0001), "Sketch X");
        Assert.That(skPt.Y, Is.EqualTo(0.03).Within(0.0001), "Sketch Y");
        Assert.That(skPt.Z, Is.EqualTo(0.0).Within(0.0001), "Sketch Z");

        // Top plane: sketch X → model X, sketch Y → model -Z
        // Transform sketch point to model coords using inverse of ModelToSketchTransform
        var sk = fixture.ActiveSketch as ISketch;
        // Traced: sketch (0.05, 0.03, 0) becomes model (0.05, 0, -0.03) under the mapping stated
        // above.
        var modelCoords = GetModelCoordinates(skPt, sk!);
        Assert.That(modelCoords[0], Is.EqualTo(0.05).Within(0.0001), "Model X");
        Assert.That(modelCoords[1], Is.EqualTo(0.0).Within(0.0001), "Model Y");
        Assert.That(modelCoords[2], Is.EqualTo(-0.03).Within(0.0001), "Model Z");
    }

    [Test]
    public void SketchPoint_OnRightPlane_HasCorrectSketchCoordinates()
    {
        using var fixture = new SketchFixture(_swApp, Plane.Right);

        var point = fixture.SketchMgr.CreatePoint(0.05, 0.03, 0.0);
        Assert.That(point, Is.Not.Null, "Should create point");

        var skPt = point as ISketchPoint;
        Assert.That(skPt!.X, Is.EqualTo(0.05).Within(0.0001), "Sketch X");
        Assert.That(skPt.Y, Is.EqualTo(0.03).Within(0.0001), "Sketch Y");
        Assert.That(skPt.Z, Is.EqualTo(0.0).Within(0.0001), "Sketch Z");

        // Right plane: sketch X → model -Z, sketch Y → model Y
        var sk = fixture.ActiveSketch as ISketch;
        // Traced: sketch (0.05, 0.03, 0) becomes model (0, 0.03, -0.05).
        var modelCoords = GetModelCoordinates(skPt, sk!);
        Assert.That(modelCoords[0], Is.EqualTo(0.0).Within(0.0001), "Model X");
        Assert.That(modelCoords[1], Is.EqualTo(0.03).Within(0.0001), "Model Y");
        Assert.That(modelCoords[2], Is.EqualTo(-0.05).Within(0.0001), "Model Z");
    }

    // --- Helpers ---

    /// <summary>
    /// Transforms sketch-local coordinates to model coordinates using the inverse
    /// of the ModelToSketchTransform from the SolidWorks API.
    /// </summary>
    private double[] GetModelCoordinates(ISketchPoint skPoint, ISketch sketch)
    {
        // ModelToSketchTransform maps model space into the sketch, so its inverse carries
        // sketch-local values out to model space.
        var skToModel = sketch.ModelToSketchTransform.Inverse();
        var math = _swApp.GetMathUtility() as IMathUtility;
        var skVec = new double[] { skPoint.X, skPoint.Y, skPoint.Z };
        // Wrapping the three doubles in an IMathPoint is what lets MultiplyTransform apply the
        // transform.
        var skPt = math!.CreatePoint(skVec) as IMathPoint;
        var result = skPt!.MultiplyTransform(skToModel) as IMathPoint;
        // ArrayData holds the transformed point as an array, read by callers at indexes 0 to 2 as
        // model X, Y and Z.
        return (double[])result!.ArrayData;
    }
}
