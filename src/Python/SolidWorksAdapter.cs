/*
 * The static facade between the Python suggestion engine and the add-in. Python pushes suggestion
 * lists through UpdateSuggestions and reaches the sketch through SketchIO, CadTransaction and
 * CalculateShadows, which forward to the injected Ops (safe defaults while Ops is null). The UI
 * and AddinCore hook the On* callbacks. The last pushed list is kept so it can be re-shown without
 * a recompute; Reset clears every piece of state, Ops included.
 */
using System;
using System.Collections.Generic;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;

namespace Fennetec.Addin.SW.Python
{
    public static class SolidWorksAdapter
    {
        private static readonly object _lock = new object();
        /// <summary>The last list pushed by UpdateSuggestions; never null.</summary>
        private static List<SuggestionReference> _lastSuggestions = new List<SuggestionReference>();

        /// <summary>Sketch operations implementation; null means no host (every call returns a default).</summary>
        public static ISwOps Ops { get; set; }

        public static Action<List<SuggestionReference>> OnSuggestionsUpdated { get; set; }
        /// <summary>New shadow geometry; null clears the overlay.</summary>
        public static Action<List<GeometryGroup>> OnShadowChanged { get; set; }
        /// <summary>Degrees-of-freedom highlight; null clears it.</summary>
        public static Action<GeometryGroup> OnDofChanged { get; set; }
        public static Action<string> OnAcceptSuggestion { get; set; }
        public static Action<string> OnCancelSuggestion { get; set; }
        /// <summary>(suggestion id, trigger) of a user interaction with a shown suggestion.</summary>
        public static Action<string, string> OnInteraction { get; set; }

        public static string CurrentSuggestionId { get; private set; }
        public static string CurrentCadId { get; private set; }

        /// <summary>
        /// Called by Python with a freshly computed list. Null ids keep the previous ones. The list
        /// is cached, forwarded as is, and the first suggestion's shadow is shown (null when the
        /// list is empty).
        /// </summary>
        public static void UpdateSuggestions(List<SuggestionReference> suggestions, string suggestionId, string cadId)
        {
            suggestions = suggestions ?? new List<SuggestionReference>();
            lock (_lock)
            {
                _lastSuggestions = suggestions;
                if (suggestionId != null) CurrentSuggestionId = suggestionId;
                if (cadId != null) CurrentCadId = cadId;
            }
            Push(suggestions);
        }

        /// <summary>Re-shows the cached list (an empty one after a clear or Reset) without recomputing.</summary>
        public static void RestoreLastSuggestions()
        {
            List<SuggestionReference> last;
            lock (_lock)
            {
                last = _lastSuggestions;
            }
            Push(last);
        }

        /// <summary>Drops the cached list so a later restore shows an empty panel.</summary>
        public static void ClearSuggestionCache()
        {
            lock (_lock)
            {
                _lastSuggestions = new List<SuggestionReference>();
            }
        }

        /// <summary>Blanks the panel and the shadow, keeping the restore cache.</summary>
        public static void ClearSuggestionsDisplay()
        {
            OnSuggestionsUpdated?.Invoke(new List<SuggestionReference>());
            OnShadowChanged?.Invoke(null);
        }

        /// <summary>Shows the shadow of the cached suggestion with this id; an unknown or null id clears it.</summary>
        public static void ShowShadowForSuggestion(string suggestionId)
        {
            SuggestionReference found = null;
            lock (_lock)
            {
                if (suggestionId != null)
                {
                    found = _lastSuggestions.Find(s => s != null && s.Id == suggestionId);
                }
            }
            OnShadowChanged?.Invoke(found?.Geometry);
        }

        public static List<GeometryGroup> CalculateShadows(string sketchToken, object actionGroup, string groupId,
            object preApplySketch, EntityCache applyCache)
        {
            return Ops?.CalculateShadows(sketchToken, actionGroup, groupId, preApplySketch, applyCache);
        }

        /// <summary>Releases a transaction left open by a lost call; false when there was none (or no Ops).</summary>
        public static bool RecoverAbandoned()
        {
            return Ops?.RecoverAbandoned() ?? false;
        }

        /// <summary>Clears Ops, every callback, the current ids and the restore cache.</summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _lastSuggestions = new List<SuggestionReference>();
                CurrentSuggestionId = null;
                CurrentCadId = null;
            }
            Ops = null;
            OnSuggestionsUpdated = null;
            OnShadowChanged = null;
            OnDofChanged = null;
            OnAcceptSuggestion = null;
            OnCancelSuggestion = null;
            OnInteraction = null;
        }

        private static void Push(List<SuggestionReference> suggestions)
        {
            OnSuggestionsUpdated?.Invoke(suggestions);
            OnShadowChanged?.Invoke(suggestions.Count > 0 ? suggestions[0]?.Geometry : null);
        }

        /// <summary>Sketch reads and writes for Python, by sketch token.</summary>
        public static class SketchIO
        {
            public static object ReadSketch(string sketchToken)
            {
                return Ops?.ReadSketch(sketchToken);
            }

            public static object AddEntity(object entity, string sketchToken, EntityCache cache)
            {
                return Ops?.AddEntity(entity, sketchToken, cache);
            }

            public static bool IsOverconstrained(string sketchToken)
            {
                return Ops?.IsOverconstrained(sketchToken) ?? false;
            }

            public static string GetSketchName(string sketchToken)
            {
                return Ops?.GetSketchName(sketchToken) ?? string.Empty;
            }
        }

        /// <summary>The single open sketch transaction (trial or real) that Python edits run under.</summary>
        public static class CadTransaction
        {
            public static bool Start(string sketchToken, bool trial)
            {
                return Ops?.TxStart(sketchToken, trial) ?? false;
            }

            public static bool Active()
            {
                return Ops?.TxActive() ?? false;
            }

            public static bool Commit()
            {
                return Ops?.TxCommit() ?? false;
            }

            public static bool Abort()
            {
                return Ops?.TxAbort() ?? false;
            }

            public static bool ReleaseAbandoned()
            {
                return Ops?.TxReleaseAbandoned() ?? false;
            }
        }
    }
}
