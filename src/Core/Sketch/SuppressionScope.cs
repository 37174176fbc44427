/*
 * Turns off graphics updates, a fixed set of application toggles and one document toggle while the
 * scope is suppressed, then restores them on Dispose. The prior values are read in the
 * constructor, not in Suppress, so Dispose writes back what was in effect when the scope was
 * built. If Suppress never ran, Dispose changes nothing.
 */
using System;
using System.Linq;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Interop;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Core.Sketch
{
    public class SuppressionScope : IDisposable
    {
        public SuppressionScope(SketchContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            _app = context.App;
            _view = context.Doc.ActiveView as IModelView;
            // With no active view, graphics updates are neither changed nor restored.
            _origGraphics = _view?.EnableGraphicsUpdate ?? false;
            // Index-aligned with MutedPreferences; Dispose relies on this to pair each toggle with
            // its prior value.
            _origPreferences = MutedPreferences.Select(pref => _app.GetUserPreferenceToggle((int)pref)).ToArray();
            _docExt = context.Doc.Extension;
            _origSketchDimensions = _docExt.GetUserPreferenceToggle(
                SketchDimensionsToggle, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
        }

        // Mutes the host's reactions to sketch events for the duration of the scope.
        // Idempotent; Dispose restores every suspended setting.
        public void Suppress()
        {
            if (_suppressed) return;
            _suppressed = true;
            Attempt.OrLog("SuppressionScope EnableGraphicsUpdate", () =>
            {
                if (_view != null) _view.EnableGraphicsUpdate = false;
            });
            // Each toggle gets its own Attempt.OrLog call instead of one wrapping the whole loop.
            foreach (swUserPreferenceToggle_e pref in MutedPreferences)
                Attempt.OrLog($"SuppressionScope {pref}",
                    () => _app.SetUserPreferenceToggle((int)pref, false));
            Attempt.OrLog("SuppressionScope swHideShowSketchDimensions", () =>
                _docExt.SetUserPreferenceToggle(
                    SketchDimensionsToggle, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, false));
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // _disposed is already set, so a second Dispose does nothing even when this one
            // returns early here.
            if (!_suppressed) return;
            Attempt.OrLog("SuppressionScope restore EnableGraphicsUpdate", () =>
            {
                if (_view != null) _view.EnableGraphicsUpdate = _origGraphics;
            });
            // Each toggle goes back to its own captured value, so one that was already off stays
            // off.
            for (int i = 0; i < MutedPreferences.Length; i++)
            {
                swUserPreferenceToggle_e pref = MutedPreferences[i];
                bool original = _origPreferences[i];
                Attempt.OrLog($"SuppressionScope restore {pref}",
                    () => _app.SetUserPreferenceToggle((int)pref, original));
            }
            Attempt.OrLog("SuppressionScope restore swHideShowSketchDimensions", () =>
                _docExt.SetUserPreferenceToggle(
                    SketchDimensionsToggle, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, _origSketchDimensions));
        }

        // Document toggle for showing sketch dimensions.
        private const int SketchDimensionsToggle = 616;

        // Application toggles switched off while the scope is suppressed.
        private static readonly swUserPreferenceToggle_e[] MutedPreferences =
            {
            swUserPreferenceToggle_e.swInputDimValOnCreate,
            (swUserPreferenceToggle_e)77,
            (swUserPreferenceToggle_e)249,
            (swUserPreferenceToggle_e)95,
            (swUserPreferenceToggle_e)9
        };

        private readonly ISldWorks _app;
        private readonly IModelView _view;
        private readonly IModelDocExtension _docExt;
        private readonly bool _origGraphics;
        private readonly bool[] _origPreferences;
        private readonly bool _origSketchDimensions;
        private bool _suppressed;
        private bool _disposed;
    }
}
