/*
 * Reads attributes of Python objects into .NET values, falling back to a default whenever the
 * object, the attribute or its conversion is missing or fails.
 */
using Python.Runtime;
using System;

namespace Fennetec.Addin.SW.Python
{
    /// <summary>
    /// Extension methods on <see cref="PyObject"/> for reading common
    /// Python attribute types into .NET primitives without repeating
    /// the <c>obj.GetAttr(name).As&lt;T&gt;()</c> boilerplate at every
    /// call site.
    /// </summary>
    public static class PyObjectExtensions
    {
        /// <summary>
        /// Reads a named attribute and converts it to <typeparamref name="T"/>.
        /// Returns <paramref name="defaultVal"/> if <paramref name="obj"/> is
        /// null, the attribute doesn't exist, or the attribute's value is
        /// None/unconvertible.
        /// </summary>
        public static T GetAttr<T>(this PyObject obj, string name, T defaultVal = default)
        {
            // HasAttr, GetAttr and As all call into Python, so callers hold the GIL, as the
            // Py.GIL() blocks elsewhere in the add-in do.
            if (obj != null && obj.HasAttr(name))
            {
                PyObject attr = obj.GetAttr(name);
                if (attr != null && !attr.IsNone())
                {
                    try
                    {
                        return attr.As<T>();
                    }
                    catch (Exception)
                    {
                        // Unconvertible value: fall through to defaultVal below.
                    }
                }
            }
            return defaultVal;
        }

        /// <summary>
        /// Convenience shorthand for <c>GetAttr&lt;bool&gt;</c>, so the
        /// common boolean-flag case doesn't need an explicit type
        /// parameter at every read site.
        /// </summary>
        public static bool GetAttrBool(this PyObject obj, string name)
        {
            // A missing, None or unconvertible attribute reads as false, the default value of
            // bool.
            return obj.GetAttr<bool>(name);
        }
    }
}
