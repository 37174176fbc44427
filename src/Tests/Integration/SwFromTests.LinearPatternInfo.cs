/*
 * Holds the Python GIL for the whole call, turns the sketch's constraint mapping values into an
 * indexable Python list, and returns the count and spacing of the first constraint whose class is
 * RectangularPatternConstraint.
 */
using NUnit.Framework;
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        private static (int instances, double spacing)? GetLinearPatternInfo(dynamic designSketchObj)
        {
            // Every Python object access, including the casts and returns, happens inside this
            // block while the GIL is held.
            using (Py.GIL())
            {
                dynamic builtins = Py.Import("builtins");
                // The values() view is copied into a list so it can be sized and indexed.
                dynamic constraints = builtins.list(designSketchObj.constraints.values());
                int count = builtins.len(constraints);
                for (int i = 0; i < count; i++)
                {
                    // Only an exact class-name match counts, so subclasses are skipped.
                    if ((string)constraints[i].__class__.__name__ == "RectangularPatternConstraint")
                    {
                        int quantity = (int)constraints[i].first.quantity;
                        double distance = (double)constraints[i].first.distance;
                        return (quantity, distance);
                    }
                }
                return null;
            }
        }
    }
}
