/*
 * Reads a Python-side sketch under the GIL, copying its constraints dictionary values into a
 * Python list and scanning it in order for a class-name match.
 */
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        private static (int instances, double spanAngle, bool symmetric)? GetCircularPatternInfo(dynamic designSketchObj)
        {
            using (Py.GIL())
            {
                dynamic pythonBuiltins = Py.Import("builtins");
                dynamic constraints = pythonBuiltins.list(designSketchObj.constraints.values());
                for (int count = pythonBuiltins.len(constraints), i = 0; i < count; i++)
                {
                    // Compares the exact class name, so a subclass with another name is not
                    // matched.
                    if ((string)constraints[i].__class__.__name__ == "CircularPatternConstraint")
                    {
                        // Returning here still disposes the GIL handle.
                        return (
                            (int)constraints[i].quantity,
                            (double)constraints[i].angle,
                            (bool)constraints[i].symmetric
                        );
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The quantity and angle of the first circular pattern constraint ((0, 0) when there is
        /// none), then the number of circular and of rectangular pattern constraints.
        /// </summary>
        private static ((int quantity, double angle) circular, (int circular, int rectangular) counts) CountPatternConstraints(object designSketchObj)
        {
            (int quantity, double angle) circular = (0, 0.0);
            int circularCount = 0, rectangularCount = 0;
            using (Py.GIL())
            {
                dynamic pythonBuiltins = Py.Import("builtins");
                dynamic constraints = pythonBuiltins.list(((dynamic)designSketchObj).constraints.values());
                for (int count = pythonBuiltins.len(constraints), i = 0; i < count; i++)
                {
                    string name = (string)constraints[i].__class__.__name__;
                    if (name == "CircularPatternConstraint")
                    {
                        if (circularCount++ == 0)
                            circular = ((int)constraints[i].quantity, (double)constraints[i].angle);
                    }
                    else if (name == "RectangularPatternConstraint")
                    {
                        rectangularCount++;
                    }
                }
            }
            return (circular, (circularCount, rectangularCount));
        }
    }
}
