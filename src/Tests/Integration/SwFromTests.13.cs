/*
 * Reads a Python-side sketch under the GIL, copying its constraints dictionary values into a
 * Python list and scanning it in order for a class-name match.
 */
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        private static (int numInstances, double totalAngle, bool equalSpacing)? GetCircularPatternInfo(dynamic designSketchObj)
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
    }
}
