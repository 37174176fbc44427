/*
 * Builds two lookup tables of converter delegates once, by scanning the executing assembly for
 * static methods tagged with SwFrom or SwTo, then dispatches objects through them. FromSw checks
 * the entity cache first. It then keys relations and display dimensions by their type code and
 * maps other sketch objects to a base COM type. Unhandled relation, dimension and text cases
 * return null, and anything else unmatched throws NotSupportedException. ToSw holds the Python
 * GIL, returns the cached SolidWorks entity for the design object's id when one exists, and
 * otherwise runs the converter registered under the Python class name. Every public entry point
 * calls Initialize lazily, so calling it at load is optional.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Fennetec.Addin.SW.Conversion
{
    // ========================================================================
    // Attributes
    // ========================================================================

    /// <summary>
    /// Marks a static C# method as the converter from a specific SolidWorks COM type
    /// to a Python design object.  Multiple methods may be decorated with the same type
    /// using distinct discriminators (the registry picks one at runtime by discriminator).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwFromAttribute : Attribute
    {
        public Type SwType { get; }
        /// <summary>
        /// Null means the converter is registered for the plain COM type; a value makes it one of
        /// several per type, chosen in FromSw by the object's relation or dimension type code.
        /// </summary>
        private readonly int? _discriminator;
        public int? Discriminator => _discriminator;

        public SwFromAttribute(Type swType)
        {
            SwType = swType;
            _discriminator = null;
        }
        /// <summary>
        /// Use this overload for SketchRelation and IDisplayDimension converters, since FromSw
        /// looks those up only with a discriminator and never falls back to the null key for them.
        /// </summary>
        public SwFromAttribute(Type swType, int discriminator)
        {
            SwType = swType;
            _discriminator = discriminator;
        }
    }

    /// <summary>
    /// Marks a static C# method as the converter from a Python design object
    /// to a specific SolidWorks COM type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwToAttribute : Attribute
    {
        /// <summary>
        /// The design type name, matched against the Python object's __class__.__name__
        /// </summary>
        public string DesignTypeName { get; }

        /// <summary>
        /// The name must equal the Python class name exactly, because ToSw matches on
        /// __class__.__name__ with ordinal dictionary lookup.
        /// </summary>
        public SwToAttribute(string designTypeName)
        {
            DesignTypeName = designTypeName;
        }
    }

    /// <summary>
    /// The hash table that resolves Python/C# design objects to or from SolidWorks API objects.
    /// Uses reflection at startup to discover all methods decorated with [SwFrom] and [SwTo],
    /// avoiding the need to modify the converter file when adding new converters.
    /// </summary>
    public static class SwRegistry
    {
        /// <summary>
        /// Keyed by COM type plus optional discriminator; a key with discriminator null is distinct
        /// from one with discriminator 0.
        /// </summary>
        static Dictionary<FromKey, FromSwFunc> _fromFuncs
            = new Dictionary<FromKey, FromSwFunc>();

        /// <summary>
        /// Keyed by Python class name; one converter per name.
        /// </summary>
        static Dictionary<string, ToSwFunc> _toFuncs
            = new Dictionary<string, ToSwFunc>();

        /// <summary>
        /// Set only after a full scan completes, so an exception during scanning leaves it false
        /// and the next call rescans.
        /// </summary>
        static bool _initialized = false;
        static readonly object _lock = new object();

        // ====================================================================
        // Initialization
        // ====================================================================

        /// <summary>
        /// Scans the current assembly for all methods decorated with [SwFrom] or [SwTo].
        /// Called automatically on first use but can be invoked explicitly at add-in load.
        /// </summary>
        public static void Initialize()
        {
            lock (_lock)
            {
                // Second check inside the lock stops two threads that both saw false from scanning
                // twice.
                if (_initialized) return;

                Log.Debug("Initializing SwRegistry...");

                // Only this assembly is scanned, so converters defined in other assemblies are
                // never registered.
                var types = Assembly.GetExecutingAssembly().GetTypes();
                int fromCount = 0;
                int toCount = 0;

                foreach (var type in types)
                {
                    // NonPublic is included, so private and internal static methods with the
                    // attributes are registered too.
                    var methods = type.GetMethods(
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

                    foreach (var method in methods)
                    {
                        // [SwFrom] — may be multiple per method (different types or discriminators)
                        foreach (var fromAttr in method.GetCustomAttributes<SwFromAttribute>())
                        {
                            // CreateDelegate throws ArgumentException if the method's signature
                            // does not match FromSwFunc, which aborts the whole scan.
                            var fn = (FromSwFunc)Delegate.CreateDelegate(typeof(FromSwFunc), method);
                            var key = new FromKey(fromAttr.SwType, fromAttr.Discriminator);
                            // Indexer assignment means a duplicate type and discriminator pair
                            // silently keeps whichever method was scanned last.
                            _fromFuncs[key] = fn;
                            string disc = fromAttr.Discriminator.HasValue
                                ? $"({fromAttr.Discriminator})" : "";
                            Log.Debug($"  [SwFrom] {fromAttr.SwType.Name}{disc} " +
                                $"-> {method.DeclaringType.Name}.{method.Name}");
                            fromCount++;
                        }
                        
                        // [SwTo] — may be multiple per method too (one per design name)
                        foreach (var toAttr in method.GetCustomAttributes<SwToAttribute>())
                        {
                            var fn = (ToSwFunc)Delegate.CreateDelegate(typeof(ToSwFunc), method);
                            // As with SwFrom, a second method claiming the same design name
                            // replaces the first.
                            _toFuncs[toAttr.DesignTypeName] = fn;
                            Log.Debug($"  [SwTo] {toAttr.DesignTypeName} " +
                                $"-> {method.DeclaringType.Name}.{method.Name}");
                            toCount++;
                        }
                    }
                }

                Log.Debug($"SwRegistry initialized: {fromCount} from-converters, " +
                    $"{toCount} to-converters");

                // Set last, after both tables are filled, so readers that skip the lock never see
                // the flag before the entries.
                _initialized = true;
            }
        }

        // ====================================================================
        // Dispatch
        // ====================================================================

        public static dynamic FromSw(object swObj, SketchContext context, EntityCache cache)
        {
            // Converts one SolidWorks COM object to a design object; null input gives null, and
            // converters receive the same context and cache so nested conversions share identity.
            if (!_initialized) Initialize();

            if (swObj == null) return null;

            // Always check cache first - return same design object for same SW identity
            dynamic cached = cache.GetDesignObject(swObj);
            // A non-null cache hit returns before any type test, so a repeat visit to the same
            // entity yields the identical design object.
            if (cached != null) return cached;

            // Special dispatch for SketchRelation - needs discriminator from GetRelationType()
            if (swObj is SolidWorks.Interop.sldworks.SketchRelation sketchRelation)
            {
                // The relation type code becomes the discriminator; for example code 3 looks up
                // the key (SketchRelation, 3) and nothing else.
                int relType = sketchRelation.GetRelationType();
                var key = new FromKey(typeof(SolidWorks.Interop.sldworks.SketchRelation), relType);
                if (_fromFuncs.TryGetValue(key, out FromSwFunc fn))
                    return fn(swObj, context, cache);
                else
                {
                    // Unknown relation types are logged and skipped rather than thrown, so one odd
                    // relation does not abort a whole sketch.
                    Log.Info($"No [SwFrom] converter for SketchRelation type {relType}");
                    return null;
                }
            }

            // Special dispatch for IDisplayDimension - needs discriminator from Type2
            if (swObj is SolidWorks.Interop.sldworks.IDisplayDimension dimension)
            {
                // Type2 plays the same discriminator role for dimensions as GetRelationType does
                // for relations.
                int dimType = dimension.Type2;
                var key = new FromKey(typeof(SolidWorks.Interop.sldworks.IDisplayDimension), dimType);
                if (_fromFuncs.TryGetValue(key, out FromSwFunc fn))
                    return fn(swObj, context, cache);
                else
                {
                    Log.Info($"No [SwFrom] converter for IDisplayDimension type {dimType}");
                    return null;
                }
            }

            // Determine the best-matching registered SW base type for this COM object.
            // We walk through known types in order of specificity.
            Type swBase = null;
            // Order matters because a COM object can satisfy several interface checks; the first
            // match wins and only that base type is tried.
            if      (swObj is SolidWorks.Interop.sldworks.SketchPoint)   swBase = typeof(SolidWorks.Interop.sldworks.SketchPoint);
            else if (swObj is SolidWorks.Interop.sldworks.SketchLine)    swBase = typeof(SolidWorks.Interop.sldworks.SketchLine);
            else if (swObj is SolidWorks.Interop.sldworks.SketchArc)     swBase = typeof(SolidWorks.Interop.sldworks.SketchArc);
            else if (swObj is SolidWorks.Interop.sldworks.SketchEllipse) swBase = typeof(SolidWorks.Interop.sldworks.SketchEllipse);
            else if (swObj is SolidWorks.Interop.sldworks.SketchParabola) swBase = typeof(SolidWorks.Interop.sldworks.SketchParabola);
            else if (swObj is SolidWorks.Interop.sldworks.SketchSpline)  swBase = typeof(SolidWorks.Interop.sldworks.SketchSpline);
            else if (swObj is SolidWorks.Interop.sldworks.Sketch ||
                     swObj is SolidWorks.Interop.sldworks.ISketch)        swBase = typeof(SolidWorks.Interop.sldworks.Sketch);

            // Try to find a converter for the base type
            if (swBase != null)
            {
                // Base types are looked up with a null discriminator only; if that key is missing,
                // control falls through to the text check and then the throw.
                var key = new FromKey(swBase, discriminator: null);
                if (_fromFuncs.TryGetValue(key, out FromSwFunc fn))
                    return fn(swObj, context, cache);
            }

            // Sketch text is not yet supported — skip silently with an info note
            if (swObj is SolidWorks.Interop.sldworks.SketchSegment seg &&
                ((SolidWorks.Interop.sldworks.ISketchSegment)seg).GetType() == (int)SolidWorks.Interop.swconst.swSketchSegments_e.swSketchTEXT)
            {
                // A segment whose GetType returns 4 is treated as text and yields null instead of
                // an exception.
                Log.Info($"Skipping sketch text, which has no [SwFrom] converter");
                return null;
            }

            // No converter found — throw explicitly so we don't silently return wrong data
            throw new NotSupportedException(
                $"No [SwFrom] converter for SolidWorks type '{swObj.GetType().Name}'");
        }

        /// <summary>
        /// Converts a Python design object to a SolidWorks entity; design objects with a null id
        /// are never read from or written to the cache.
        /// </summary>
        public static object ToSw(dynamic designObj, SketchContext context,
            EntityCache cache)
        {
            if (!_initialized) Initialize();

            if (designObj == null)
                return null;

            // All attribute reads on the Python object and the converter call run while holding
            // the GIL.
            using (global::Python.Runtime.Py.GIL())
            {
                string typeName = designObj.__class__.__name__;
                string existingId = (string)designObj.id;
                object cachedObj = existingId != null
                    ? cache.GetSwEntity(existingId) : null;

                // An entity already registered under this id is reused, so the converter is not
                // run twice for one design object.
                if (cachedObj != null)
                    return cachedObj;
                if (_toFuncs.TryGetValue(typeName, out ToSwFunc fn))
                {
                    dynamic result = fn(designObj, context, cache);
                    // Results are registered only when both the result and the id are non-null,
                    // which lets later calls with the same id hit the cache.
                    if (result != null && existingId != null)
                    {
                        cache.Register(result, existingId);
                    }
                    return result;
                }
                // No converter — throw explicitly
                throw new NotSupportedException(
                    $"No [SwTo] converter for design type '{typeName}'");
            }
        }

        /// <summary>
        /// Checks the exact key only; a type registered with discriminators reports false when
        /// asked with null.
        /// </summary>
        public static bool HasFromConverter(Type swType, int? discriminator = null)
        {
            if (!_initialized) Initialize();
            return _fromFuncs.ContainsKey(new FromKey(swType, discriminator));
        }

        /// <summary>
        /// Exact, case-sensitive match against the names collected from SwTo.
        /// </summary>
        public static bool HasToConverter(string designTypeName)
        {
            if (!_initialized) Initialize();
            return _toFuncs.ContainsKey(designTypeName);
        }

        // ====================================================================
        // Helpers
        // ====================================================================
        private readonly struct FromKey : IEquatable<FromKey>
        {
            /// <summary>
            /// Multiplying the type hash by this odd constant before the XOR keeps (type, 1) and
            /// (type, 2) apart from swapped combinations.
            /// </summary>
            private const int HashPrime = 397;

            public readonly Type SwType;
            public readonly int? Discriminator;

            public FromKey(Type swType, int? discriminator = null)
            {
                SwType = swType;
                Discriminator = discriminator;
            }

            /// <summary>
            /// int? equality treats two nulls as equal and null as unequal to any number, so the
            /// null and 0 discriminators are different keys.
            /// </summary>
            public bool Equals(FromKey other) =>
                SwType == other.SwType &&
                Discriminator == other.Discriminator;

            public override bool Equals(object obj) =>
                obj is FromKey other && Equals(other);

            public override int GetHashCode()
            {
                unchecked
                {
                    // int.GetHashCode returns the value itself, so for type hash h and
                    // discriminator 5 the result is (h * 397) ^ 5, and for a null discriminator
                    // just h * 397.
                    return ((SwType?.GetHashCode() ?? 0) * HashPrime) ^
                           (Discriminator?.GetHashCode() ?? 0);
                }
            }
        }

        // Converter delegate signatures — used only internally for dispatch
        public delegate object FromSwFunc(object swObj, SketchContext context,
            EntityCache cache);
        /// <summary>
        /// The design object is dynamic so converters can read Python attributes directly; ToSw
        /// calls it only while the GIL is held.
        /// </summary>
        public delegate object ToSwFunc(dynamic designObj, SketchContext context,
            EntityCache cache);
    }
}
