/*
 * The add-in's sketch events and the checks a suggestion pass makes around them. The core raises
 * SketchActivated, SketchModified and SketchDeactivated (through the Notify* calls) with the
 * sketch's registry token; the panel and the Python adapter listen. SetSuppressModified mutes the
 * modified event while the add-in's own transaction edits the sketch, and IsSuppressed reports it.
 * ChangeCount counts sketch changes, so a pass can ask WhyPassOutOfDate; PassStepHold says why a
 * pass's steps must wait for the user. The probes let the core answer questions about its panel
 * and the running command without this class knowing the UI.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Interop;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Core.Sketch
{
    /// <summary>
    /// Sketch lifecycle events keyed by sketch token, plus the suppression flag and the pass checks.
    /// </summary>
    public static class SketchEvents
    {
        private static readonly object _lock = new object();
        /// <summary>The token handed out for each sketch context, so listeners see one token per sketch.</summary>
        private static readonly Dictionary<SketchContext, string> _tokens = new Dictionary<SketchContext, string>();
        private static IntPtr _swHwnd;
        private static volatile bool _suppressModified;
        private static int _changeCount;

        /// <summary>A sketch was changed by the user; the argument is its token.</summary>
        public static event Action<string> SketchModified;
        /// <summary>A sketch was opened for editing.</summary>
        public static event Action<string> SketchActivated;
        /// <summary>The sketch being edited was closed.</summary>
        public static event Action<string> SketchDeactivated;

        /// <summary>"Is the suggestion palette open?"; absent means open.</summary>
        public static Func<bool> PanelActiveProbe { get; set; }

        /// <summary>The running command of an application: (id, title, active), or null when unknown.</summary>
        public static Func<ISldWorks, (int Id, string Title, bool Active)?> CommandInfoProbe { get; set; }

        /// <summary>True when a window handle is one of the add-in's own (its palette).</summary>
        public static Func<IntPtr, bool> OwnsWindowProbe { get; set; }

        /// <summary>True while the add-in's own transaction is editing the sketch.</summary>
        public static bool IsSuppressed => _suppressModified;

        /// <summary>How many sketch changes have been noted in this process.</summary>
        public static int ChangeCount => Volatile.Read(ref _changeCount);

        /// <summary>Takes the host's main window, which PassStepHold checks for a modal child.</summary>
        public static void Initialize(IntPtr swHwnd)
        {
            _swHwnd = swHwnd;
        }

        /// <summary>Forgets the tokens handed out and lifts the suppression.</summary>
        public static void ResetDeliveryState()
        {
            lock (_lock)
            {
                _tokens.Clear();
            }
            _suppressModified = false;
        }

        public static void SetSuppressModified(bool suppressed)
        {
            _suppressModified = suppressed;
        }

        /// <summary>Counts one change to the sketch; passes started before it become out of date.</summary>
        public static void NoteChange()
        {
            Interlocked.Increment(ref _changeCount);
        }

        public static void NotifySketchActivated(ISldWorks app, IModelDoc2 doc, ISketch sketch)
        {
            Raise(SketchActivated, TokenOf(app, doc, sketch), "SketchActivated");
        }

        public static void NotifySketchDeactivated(ISldWorks app, IModelDoc2 doc, ISketch sketch)
        {
            if (sketch == null)
            {
                return;
            }
            Raise(SketchDeactivated, TokenOf(app, doc, sketch), "SketchDeactivated");
        }

        /// <summary>Raises SketchModified, except while the add-in's own transaction runs.</summary>
        public static void NotifySketchModified(ISldWorks app, IModelDoc2 doc, ISketch sketch)
        {
            if (_suppressModified)
            {
                return;
            }
            Raise(SketchModified, TokenOf(app, doc, sketch), "SketchModified");
        }

        /// <summary>Marks the sketch as changed: its revision goes up and a change is counted.</summary>
        public static void BumpSketchRevision(ISldWorks app, IModelDoc2 doc, ISketch sketch)
        {
            SketchContextRegistry.GetOrRegister(app, doc, sketch).BumpRevision();
            NoteChange();
        }

        /// <summary>The sketch's revision, or -1 when it has no context yet.</summary>
        public static int GetSketchRevision(IModelDoc2 doc, ISketch sketch)
        {
            if (doc == null || sketch == null)
            {
                return -1;
            }
            return SketchContextRegistry.Get(doc, sketch)?.Revision ?? -1;
        }

        /// <summary>Number of selected objects in the document; 0 without one or when the read fails.</summary>
        public static int SelectedObjectCount(IModelDoc2 doc)
        {
            if (doc == null)
            {
                return 0;
            }
            try
            {
                return (doc.SelectionManager as ISelectionMgr)?.GetSelectedObjectCount2(-1) ?? 0;
            }
            catch (Exception ex)
            {
                Log.Error("SelectedObjectCount failed: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Why a pass over the sketch of <paramref name="token"/>, started when the change count was
        /// <paramref name="changes"/>, should stop; null while it is still current.
        /// </summary>
        public static string WhyPassOutOfDate(string token, int changes)
        {
            SketchContext context = SketchContextRegistry.Get(token);
            if (context == null)
            {
                return "its sketch is no longer known";
            }
            var active = context.Doc?.SketchManager?.ActiveSketch;
            if (active == null || (context.App != null && !Equals(context.App.ActiveDoc, context.Doc)) || !Equals(active, context.Sketch))
            {
                return "its sketch is no longer the one being edited";
            }
            if (ChangeCount != changes)
            {
                return "the sketch changed since it started";
            }
            return null;
        }

        /// <summary>
        /// Why a pass's steps must wait now, or null when they may run: a modal child has the main
        /// frame, a command is armed, or (with the palette open) the user has a selection.
        /// </summary>
        public static string PassStepHold(ISldWorks app)
        {
            if (!InputInterop.IsEnabled(_swHwnd))
            {
                return "the main frame is disabled (modal child)";
            }
            var command = CommandInfoProbe?.Invoke(app);
            if (command != null && command.Value.Active)
            {
                return $"{command.Value.Title} is armed";
            }
            bool panelOpen = PanelActiveProbe?.Invoke() ?? true;
            if (panelOpen)
            {
                int selected = SelectedObjectCount(app?.ActiveDoc as IModelDoc2);
                if (selected > 0)
                {
                    return $"the user is not idle in the sketch ({selected} selected)";
                }
            }
            return null;
        }

        /// <summary>
        /// The token of the sketch's context, registered on first use; the same token comes back
        /// until ResetDeliveryState.
        /// </summary>
        private static string TokenOf(ISldWorks app, IModelDoc2 doc, ISketch sketch)
        {
            var context = SketchContextRegistry.GetOrRegister(app, doc, sketch);
            lock (_lock)
            {
                if (!_tokens.TryGetValue(context, out string token) || SketchContextRegistry.Get(token) == null)
                {
                    token = SketchContextRegistry.Register(context);
                    _tokens[context] = token;
                }
                return token;
            }
        }

        /// <summary>Calls each listener in turn; one that throws is logged and the rest still run.</summary>
        private static void Raise(Action<string> handlers, string token, string name)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action<string> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(token);
                }
                catch (Exception ex)
                {
                    Log.Error(name + " listener failed: " + ex.Message);
                }
            }
        }
    }
}
