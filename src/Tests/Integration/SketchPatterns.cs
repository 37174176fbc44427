/*
 * Selects a seed segment in the fixture's sketch and repeats it in a linear step-and-repeat
 * pattern with the given count and angle, optionally adding dimensions. It then clears the
 * selection and throws if the pattern was not created.
 */
using System;
using Fennetec.Addin.SW.Conversion;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public static class SketchPatterns
    {
        public static void Linear(SketchFixture fixture, SketchSegment seed, double angle = 0, bool dimensioned = false, int instances = 3)
        {
            fixture.Doc.ClearSelection2(true);
            seed.Select4(false, null);

            bool created = fixture.SketchMgr.CreateLinearSketchStepAndRepeat(
                instances, 1, 0.025, 0, angle, 0, "",
                dimensioned, false, false, dimensioned, false);
            // The selection is cleared before the result check, so the seed is not left selected
            // even when the call fails.
            fixture.Doc.ClearSelection2(true);
            if (!created)
            {
                throw new InvalidOperationException("The linear pattern was not created");
            }
        }
    }
}
