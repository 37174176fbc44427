/*
 * Builds circle patterns in a live session through a disposable SketchFixture, reads the active
 * sketch with SwFrom.Read, and asserts on pattern data pulled out by shared helpers. The linear
 * test reads the same sketch 20 times so that any drift between reads shows up.
 * AssertPicklesUnsuppressed works on the Python-side design sketch under the GIL. It then hands
 * off to AssertSketchPickles, which takes the GIL again for serialization.
 */
using System;
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration;

// End-to-end sketch workflow: build a pattern in the live SW session, then
// read it back through SwFrom.Read and assert on the design model.
public partial class SwFromTests
{
    [Test]
    public void ReadSketch_CircularPattern_FullCircle4Instances()
    {
        // The using declaration disposes the fixture when the test method ends, including when an
        // assertion fails.
        using var fixture = new SketchFixture(_swApp);
        CreateCircularCirclePattern(fixture);

        var info = GetCircularPatternInfo(SwFrom.Read(fixture.ActiveSketch, fixture, new EntityCache()));

        Assert.That(info, Is.Not.Null, "Should detect a CircularPatternConstraint");
        Assert.That(info!.Value.instances, Is.EqualTo(4));
        // A tolerance of 0.05 rad around 2π (about 6.283) accepts spans from roughly 6.233 to
        // 6.333.
        Assert.That(info.Value.spanAngle, Is.EqualTo(Math.PI * 2).Within(0.05),
            "Full circle should be 2π");
        Assert.That(info.Value.symmetric, Is.True,
            "Evenly spaced full circle should be symmetric");
    }

    // Regression test: a dimensioned pattern is read repeatedly.
    [Test]
    public void ReadSketch_DimensionedLinearPattern_ReadsRepeatedly()
    {
        using var fixture = new SketchFixture(_swApp);
        CreateLinearCirclePattern(fixture, 0.0, true);
        Assert.That(DisplayDimensionCount(fixture), Is.EqualTo(2), "The pattern has its spacing and instance-count dimensions");

        // 'read {i+1}' makes it obvious WHICH read fails when it fails.
        for (int i = 0; i < 20; i++)
        {
            // A new EntityCache is created on every iteration, so no cache instance is shared
            // between the 20 reads.
            var sketch = SwFrom.Read(fixture.ActiveSketch, fixture, new EntityCache());
            // The rectangular pattern count must stay exactly 1 on every read.
            Assert.That(CountPatternConstraints(sketch).counts.rectangular, Is.EqualTo(1), $"read {i + 1}");

            var info = GetLinearPatternInfo(sketch);

            Assert.That(info!.Value.instances, Is.EqualTo(3), $"read {i + 1}: instances");
            // 25 mm spacing, read back in mm.
            Assert.That(info.Value.spacing, Is.EqualTo(25.0).Within(1e-6), $"read {i + 1}: spacing (mm)");
        }
    }

    /// <summary>
    /// Finds the first constraint whose Python class name equals patternType and requires one
    /// suppressed entry per instance. Every entry must be Python's False itself, and the sketch
    /// must then serialize.
    /// </summary>
    private static void AssertPicklesUnsuppressed(object designSketchObj, string patternType, int instances)
    {
        using (Py.GIL())
        using (var pythonFalse = false.ToPython())
        {
            dynamic builtins = Py.Import("builtins");
            dynamic @operator = Py.Import("operator");
            // Copying values() into a list allows indexing and len.
            dynamic constraints = builtins.list(((dynamic)designSketchObj).constraints.values());
            int count = (int)builtins.len(constraints);
            PyObject pattern = null;
            for (int i = 0; i < count; i++)
            {
                if ((string)constraints[i].__class__.__name__ != patternType)
                    continue;
                pattern = constraints[i];
                break;
            }
            Assert.That(pattern, Is.Not.Null, $"Should produce a {patternType}");
            dynamic suppressed = ((dynamic)pattern).suppressed;
            Assert.That((int)builtins.len(suppressed), Is.EqualTo(instances), "One suppressed flag per instance");
            for (int i = 0; i < instances; i++)
            {
                Assert.That(
                    (bool)@operator.is_(suppressed[i], pythonFalse),
                    Is.True,
                    $"Suppressed flag {i} should be Python's False");
            }
        }

        // Runs after the GIL block is released; AssertSketchPickles acquires its own.
        AssertSketchPickles(designSketchObj);
    }

    private static void AssertSketchPickles(object designSketchObj)
    {
        using var gil = Py.GIL();

        dynamic serializer = Py.Import("design.serializer");
        // Wrapped as a local function so Assert.DoesNotThrow gets a delegate; the dumps result is
        // discarded.
        void SerialisesWithoutException() => serializer.dumps(designSketchObj);

        Assert.DoesNotThrow(SerialisesWithoutException);
    }
}
