/*
 * A static cache of the shared SketchContext for each (doc, sketch) pair. Register stores a
 * context under the pair it names and hands back a string token, by which the Python side and
 * the add-in's entry points find that context again (Get(token)); Unregister drops the token.
 * Get(doc, sketch) looks a pair up without side effects, and GetOrRegister creates and stores a
 * context on a miss, so every caller of one sketch shares the same instance (and its revision).
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// The (doc, sketch) -> SketchContext keyed cache, plus the token -> context lookup.
    /// </summary>
    public static class SketchContextRegistry
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<(object Doc, object Sketch), SketchContext> _byKey =
            new Dictionary<(object Doc, object Sketch), SketchContext>();
        private static readonly Dictionary<string, SketchContext> _byToken =
            new Dictionary<string, SketchContext>();

        /// <summary>
        /// Stores the context as the canonical one for its (doc, sketch) and returns a new token
        /// that resolves to it until Unregister.
        /// </summary>
        public static string Register(SketchContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            string token = Guid.NewGuid().ToString("N");
            lock (_lock)
            {
                _byKey[KeyOf(context.Doc, context.Sketch)] = context;
                _byToken[token] = context;
            }
            return token;
        }

        /// <summary>
        /// Drops the token. The (doc, sketch) entry goes too when no other token still names
        /// that context. An unknown or null token is ignored.
        /// </summary>
        public static void Unregister(string token)
        {
            if (token == null) return;
            lock (_lock)
            {
                if (!_byToken.TryGetValue(token, out SketchContext context)) return;
                _byToken.Remove(token);
                if (_byToken.ContainsValue(context)) return;
                var key = KeyOf(context.Doc, context.Sketch);
                if (_byKey.TryGetValue(key, out SketchContext stored) && ReferenceEquals(stored, context))
                    _byKey.Remove(key);
            }
        }

        /// <summary>The context registered under the token, or null.</summary>
        public static SketchContext Get(string token)
        {
            if (token == null) return null;
            lock (_lock)
            {
                return _byToken.TryGetValue(token, out SketchContext context) ? context : null;
            }
        }

        /// <summary>The context registered for (doc, sketch), or null; nothing is stored.</summary>
        public static SketchContext Get(IModelDoc2 doc, ISketch sketch)
        {
            lock (_lock)
            {
                return _byKey.TryGetValue(KeyOf(doc, sketch), out SketchContext context) ? context : null;
            }
        }

        /// <summary>
        /// The context registered for (doc, sketch); on a miss a new one is created, stored and
        /// returned.
        /// </summary>
        public static SketchContext GetOrRegister(ISldWorks app, IModelDoc2 doc, ISketch sketch)
        {
            lock (_lock)
            {
                var key = KeyOf(doc, sketch);
                if (!_byKey.TryGetValue(key, out SketchContext context))
                {
                    context = new SketchContext(app, doc, sketch);
                    _byKey[key] = context;
                }
                return context;
            }
        }

        /// <summary>Forgets every context and token.</summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _byKey.Clear();
                _byToken.Clear();
            }
        }

        private static (object Doc, object Sketch) KeyOf(object doc, object sketch) => (doc, sketch);
    }
}
