/*
 * Temporarily rebinds a named constructor on the Python design module to a stub built at run time,
 * runs the test action, then puts the original back. The stub lives in its own Python scope, which
 * holds its global calls counter and the original constructor it may forward to. The counter is
 * read back as the return value.
 */
using System;
using Fennetec.Addin.SW.Conversion;
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration;

/// <summary>
/// Support for tests that probe failure behaviour by rebinding a constructor
/// on <see cref="DesignModule"/>.
/// </summary>
public static class DesignStubs
{
    /// <summary>
    /// Runs <paramref name="action"/> with the given constructor replaced by a
    /// failing stub, restoring the original afterwards.
    /// </summary>
    /// <param name="returnsNonEntity">
    /// When set, the stub returns a plain object instead of raising.
    /// </param>
    /// <param name="onlyFirstCall">
    /// When set, only the first call fails; later calls are passed on to the
    /// original constructor.
    /// </param>
    /// <returns>
    /// The number of calls made to the stub, so callers can assert that the
    /// wrapped path really ran.
    /// </returns>
    public static int WithFailingConstructor(
        string constructorName,
        Action action,
        bool returnsNonEntity = false,
        bool onlyFirstCall = false)
    {
        PyObject pyModule = (PyObject)DesignModule.Design;
        using PyObject original = pyModule.GetAttr(constructorName);
        using PyModule scope = Py.CreateScope();
        // The stub's guard calls the global name original, so it must be set in the scope before
        // the stub runs.
        scope.Set("original", original);

        // the raise stands in for a constructor that refuses its input.
        // Returning a non-entity instead probes a result rejected *after* the
        // constructor call.
        string onlyFirstCallGuard = onlyFirstCall
            ? "  if calls > 1:\n    return original(*args, **kwargs)\n" : "";

        string failureStatement = returnsNonEntity
            ? "  return object()\n"
            : $"  raise RuntimeError('{constructorName} fails on purpose')\n";

        // calls is incremented before the guard, so forwarded calls count too: three calls with
        // onlyFirstCall return 3, though only the first failed.
        scope.Exec(
            "calls = 0\n" +
            "def failing_stub(*args, **kwargs):\n" +
            "  global calls\n" +
            "  calls += 1\n" +
            onlyFirstCallGuard +
            failureStatement);

        using PyObject failing = scope.Get("failing_stub");
        pyModule.SetAttr(constructorName, failing);
        try
        {
            action();
        }
        finally
        {
            // Restoring in finally keeps the stub from staying on the module when the action
            // throws.
            pyModule.SetAttr(constructorName, original);
        }

        using PyObject count = scope.Get("calls");
        return count.As<int>();
    }
}
