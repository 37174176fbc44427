/*
 * Runs a round trip for integration tests: it reads the active sketch, gets a point through
 * DrawnPoint, and passes a restriction built by makeRestriction to SwTo.Add. It then reads the
 * sketch again with a new EntityCache and checks the point's x and y within 1e-6. It also checks
 * that RestrictionsToOrigin returns exactly one match for the class.
 */
using System;
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        /// <summary>
        /// makeRestriction receives the module, the point and the origin, in that order;
        /// restrictionClass is used both to find matches and in assertion messages.
        /// </summary>
        private static void AssertOriginRoundTrip(
            SketchFixture fixture,
            Func<object, object, object, object> makeRestriction,
            string restrictionClass,
            double expectedX,
            double expectedY,
            double? expectedValue = null)
        {
            var sketchContext = (SketchContext)fixture;
            var entityCache = new EntityCache();

            using (var designModule = DesignModule.Acquire())
            {
                dynamic sketch = SwFrom.Read(
                    fixture.ActiveSketch,
                    sketchContext,
                    entityCache);
                var originId = (string)sketch.origin.id;
                dynamic drawnPoint = DrawnPoint(sketch, originId);
                var pointId = (string)drawnPoint.id;
                // Saves the dimension-input preference so it can be put back after the add.
                var wasShown = sketchContext.App.GetUserPreferenceToggle(
                    (int)swUserPreferenceToggle_e.swInputDimValOnCreate);
                // Turned off so creating a dimensional restriction does not stop on the
                // value-entry prompt.
                sketchContext.App.SetUserPreferenceToggle(
                    (int)swUserPreferenceToggle_e.swInputDimValOnCreate,
                    false);
                object result;

                try
                {
                    result = SwTo.Add(
                        makeRestriction(
                            designModule.Module,
                            drawnPoint,
                            sketch.origin),
                        sketchContext,
                        entityCache);
                }
                finally
                {
                    // In finally, so the saved setting comes back even when Add throws.
                    sketchContext.App.SetUserPreferenceToggle(
                        (int)swUserPreferenceToggle_e.swInputDimValOnCreate,
                        wasShown);
                }

                // The restriction should apply
                Assert.That(
                    result != null && !(result is bool restrictionApplies && !restrictionApplies),
                    Is.True,
                    $"The {restrictionClass} to the origin applies");

                // Now read it back
                dynamic sketchBack = SwFrom.Read(
                    fixture.ActiveSketch,
                    sketchContext,
                    new EntityCache());
                // Looked up by the id taken before the add, so the same point is compared.
                var pointBack = sketchBack.points[pointId];

                Assert.That(
                    (double)pointBack.x,
                    Is.EqualTo(expectedX).Within(1e-6));
                Assert.That(
                    (double)pointBack.y,
                    Is.EqualTo(expectedY).Within(1e-6));

                var restrictions = RestrictionsToOrigin(
                    sketchBack,
                    restrictionClass,
                    originId);

                Assert.That(
                    restrictions.Count,
                    Is.EqualTo(1),
                    $"The {restrictionClass} to the origin is read back");

                // A null expectedValue skips the value check, since the default of null means no
                // value is expected.
                if (expectedValue != null)
                {
                    Assert.That(
                        (double)restrictions[0].value,
                        Is.EqualTo((double)expectedValue).Within(1e-6));
                }
            }
        }
    }
}
