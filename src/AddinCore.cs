/*
 * Hosts the add-in's lifecycle, its toolbar, and the loop that turns sketch activity into design
 * suggestions. Start wires the SolidWorks handle into the sketch-event probes, the main-thread
 * dispatcher, Python, the UI, the updater, the overlay renderer and the adapter callbacks. Stop
 * unwinds them in a set order. SolidWorks callbacks mostly set volatile flags or queue work
 * through MainThread.CallOnMain. Each idle poll then snapshots a SuggestionContext, reduces sketch
 * entry, sketch exit and the pending flags to signals for the state machine, and carries out the
 * action it picks. Accepting or cancelling a suggestion calls the Python adapter module under the
 * GIL and ends by clearing the overlay and forcing a repaint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Fennetec.Addin.SW.Core.Sketch;
using Fennetec.Addin.SW.Python;
using Fennetec.Addin.SW.Shadow;
using Fennetec.Addin.SW.UI;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW
{
    /// <summary>
    /// The main add-in class implementing IAddinCore. Orchestrates the lifecycle,
    /// initializes Python, the UI, auto-updater, and SolidWorks event subscriptions.
    /// </summary>
    public partial class AddinCore : IAddinCore, IDisposable
    {
        /// <summary>
        /// Set by StartCore or InitForTests and nulled at the end of Stop. Every read of it uses
        /// the null-conditional operator, so callbacks arriving after Stop see no document and no
        /// command.
        /// </summary>
        private ISldWorks _swApp;
        /// <summary>
        /// Main window handle, handed to SketchEvents, MainThread, screenshot telemetry and
        /// UIManager as the palettes' native owner.
        /// </summary>
        private IntPtr _swHwnd;
        private bool _isDisposed;

        /// <summary>
        /// Either manager may stay null when its construction throws in StartCore, so each use goes
        /// through the null-conditional operator.
        /// </summary>
        private UIManager _uiManager;
        private UpdaterManager _updaterManager;

        // Toolbar / command group state
        private ICommandManager _cmdMgr;
        /// <summary>
        /// The same group id is used for the registry lookup, creation and removal.
        /// LaunchPanelCmdItemId serves both as the item's user id and as the only entry in the id
        /// list compared with the registry.
        /// </summary>
        private const int CommandGroupId = 1;
        private const int LaunchPanelCmdItemId = 0;
        /// <summary>
        /// TeardownUI looks the tab up only in Part documents, the one document type
        /// EnsureTabLayout is called with.
        /// </summary>
        private const int SupportedDocType = (int)swDocumentTypes_e.swDocPART;

        /// <summary>Title of our top-level toolbar tab.</summary>
        private const string TabTitle = "Fennetec";

        /// <summary>The single launch-button label on that tab.</summary>
        private const string CommandName = "Sketch Helper";

        /// <summary>
        /// The launch command's id (returned by CommandGroup.get_CommandID()) that is placed on
        /// the command tab. 0 until <see cref="BuildUI(int)"/> has run; reset to 0 on failure.
        /// </summary>
        private int _fennetecCommandId;

        // SolidWorks event handling
        private SldWorks _swAppEvents;
        /// <summary>
        /// Target of JiggleViewToRedraw; while it is null, every repaint request is a no-op and
        /// _overlayPendingRedraw stays set.
        /// </summary>
        private ModelView _activeModelView;
        private PartDoc _partDocEvents;

        // Sketch tools
        private ISketch _lastActiveSketch;

        // Shadow rendering (OpenGL overlay for suggestion proposals)
        private Renderer _shadowRenderer;
        /// <summary>
        /// Set when a repaint has to wait, either because the left button is down during a shadow
        /// change or because the panel was cleared. Only a successful JiggleViewToRedraw resets it.
        /// </summary>
        private bool _overlayPendingRedraw;

        // Suggestions
        private Suggestions _suggestions;
        /// <summary>
        /// True only after Suggestions.Initialize has returned. It gates OnIdlePoll and
        /// CancelSuggestionPass and is set to false before Shutdown, so no tick uses a suggestion
        /// system that is shutting down.
        /// </summary>
        private bool _suggestionsReady;
        /// <summary>
        /// One machine instance for the whole session; its state carries over between idle ticks
        /// and accept callbacks, which all go through StepSuggestions.
        /// </summary>
        private readonly SuggestionStateMachine _ssm = new SuggestionStateMachine();

        // Whether the previous tick saw an active sketch; sketch presence is tracked as a
        // boolean so that transitions in and out of sketch mode drive the state machine.
        private bool _ssmWasInSketch;

        // Set by the event callbacks and consumed on the next idle tick on the main thread.
        private volatile bool _ssmPendingSolved;
        /// <summary>
        /// Consumed by the next DriveSuggestions. It only emits a signal when the previous tick was
        /// inside a sketch; otherwise it is simply dropped.
        /// </summary>
        private volatile bool _ssmPendingDocChange;
        /// <summary>
        /// Raised in the pre-undo/redo notify and lowered in the post notify. While either is up,
        /// OnSketchSolve ignores solves and the snapshot reports undoActive, which forces its
        /// selection count to 0.
        /// </summary>
        private volatile bool _userUndoActive;
        private volatile bool _userRedoActive;

        // A user Undo/Redo finished since the last tick, so the next tick must clear stale
        // suggestions.
        private volatile bool _ssmPendingUndoRedoDone;

        /// <summary>
        /// Builds the Fennetec toolbar and menu: one command group with a single launch item
        /// shown both as a menu item and a toolbar item, plus a command tab for Part documents.
        /// </summary>
        public void BuildUI(int cookie)
        {
            // Starts at 0 so that EnsureTabLayout and every early return see no usable command
            // until the group is fully activated.
            _fennetecCommandId = 0;
            try
            {
                // Kept for TeardownUI and TryRemoveCommandGroup, which both do nothing while it is
                // null.
                _cmdMgr = _swApp.GetCommandManager(cookie);
                // The host calls the item's callbacks, named below, on this object.
                _swApp.SetAddinCallbackInfo2(0, this, cookie);

                // If the registry holds a group whose item ids differ from ours, the previous
                // group is ignored so that it gets rebuilt.
                var knownIds = new[] { LaunchPanelCmdItemId };
                // True only when the registry returns stored data that differs from knownIds; a
                // missing entry leaves it false. For example, stored {0} matches and gives false,
                // while stored {0, 1} differs in length and gives true. The same value later
                // forces the tab to be rebuilt.
                bool ignorePrevious = false;
                if (_cmdMgr.GetGroupDataFromRegistry(CommandGroupId, out object stored)
                    && !CommandIdsMatch(stored as int[], knownIds))
                {
                    ignorePrevious = true;
                }

                // Receives CreateCommandGroup2's error code; it is read only to log a null group.
                int status = 0;
                var group = _cmdMgr.CreateCommandGroup2(
                    CommandGroupId,
                    TabTitle,
                    CommandName,
                    "",
                    -1,
                    ignorePrevious,
                    ref status);
                // This path returns without TryRemoveCommandGroup, since no group exists;
                // _fennetecCommandId is still 0 from the start of the method.
                if (group == null)
                {
                    Log.Error($"Core: CreateCommandGroup2 returned null (error {status}); toolbar not built.");
                    return;
                }

                // Icon lists are given as absolute paths to the 32x32 and 64x64 PNGs.
                string graphicsDir = AddinPaths.ResolveGraphicsAssetsDir();
                // Both icon lists get the same two files. A missing file only logs a warning, and
                // the paths are assigned regardless.
                string[] iconPaths =
                {
                    Path.Combine(graphicsDir, AddinPaths.MenuIcon32),
                    Path.Combine(graphicsDir, AddinPaths.MenuIcon64),
                };
                foreach (string path in iconPaths)
                {
                    if (!File.Exists(path))
                    {
                        Log.Warn($"Menu icon missing: {path}");
                    }
                }

                group.IconList = iconPaths;
                group.MainIconList = iconPaths;
                group.HasToolbar = true;
                group.HasMenu = true;

                // Item type: menu item and toolbar item.
                int id = group.AddCommandItem2(
                    CommandName,
                    -1,
                    "Sketch Helper offers design suggestions, such as applying equality constraints to similarly sized circles or adding tangent constraints between lines and curves.",
                    CommandName,
                    LaunchPanelCmdItemId,
                    "LaunchFennetecPanel",
                    "LaunchFennetecPanelEnabled",
                    LaunchPanelCmdItemId,
                    (int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem));

                // AddCommandItem2 returns the item's index, negative when the item was not added.
                // The half-built group is removed so that a later BuildUI starts from nothing.
                if (id < 0)
                {
                    Log.Error("Core: AddCommandItem2 failed; removing partial command group.");
                    TryRemoveCommandGroup();
                    return;
                }

                // The group must be activated before get_CommandID can map the item index to a
                // command id.
                if (!group.Activate())
                {
                    Log.Error("Core: CommandGroup.Activate() returned false; removing partial command group.");
                    TryRemoveCommandGroup();
                    return;
                }

                // The tab box needs this command id, not the item index; 0 means the id is
                // unusable and the group is removed.
                _fennetecCommandId = group.get_CommandID(id);
                if (_fennetecCommandId == 0)
                {
                    Log.Error("Core: get_CommandID returned 0 after Activate(); removing partial command group.");
                    TryRemoveCommandGroup();
                    return;
                }

                // Runs only after a nonzero command id exists, because EnsureTabLayout returns
                // early on 0. forceRebuild follows ignorePrevious, so a tab left from a mismatched
                // registry group is replaced.
                EnsureTabLayout(SupportedDocType, TabTitle, forceRebuild: ignorePrevious);

                Log.Info("Core: Toolbar UI generated successfully for swDocPART environment.");
            }
            catch (Exception ex)
            {
                // Any exception from the COM calls also removes the group and zeroes the command
                // id, leaving no half-registered toolbar.
                Log.Error($"Core: BuildUI failed: {ex.Message}");
                TryRemoveCommandGroup();
            }
        }

        /// <summary>
        /// Returns true when the registry's command-group id list exactly matches the ids we're
        /// about to activate.
        /// </summary>
        private static bool CommandIdsMatch(int[] registryIds, int[] knownIds)
        {
            // The comparison is order-sensitive. Registry data that is not an int[] arrives as
            // null through the as cast and counts as a mismatch. Example: {0} against {0} gives
            // true; null gives false.
            if (registryIds == null || registryIds.Length != knownIds.Length)
            {
                return false;
            }
            for (int i = 0; i < knownIds.Length; i++)
            {
                if (registryIds[i] != knownIds[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Zeroes the id before removing the group, so that even a failed removal leaves
        /// EnsureTabLayout nothing to place. Removal errors are logged and swallowed.
        /// </summary>
        private void TryRemoveCommandGroup()
        {
            _fennetecCommandId = 0;
            try
            {
                _cmdMgr?.RemoveCommandGroup(CommandGroupId);
            }
            catch (Exception ex)
            {
                Log.Error("Core: RemoveCommandGroup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Tears down the Part command tab and the command group. Safe to call multiple times.
        /// </summary>
        public void TeardownUI()
        {
            // Nothing was built if BuildUI never obtained a command manager.
            if (_cmdMgr == null)
            {
                return;
            }

            try
            {
                // The tab is removed before the group. A tab failure is logged, and group removal
                // still runs below.
                CommandTab tab = _cmdMgr.GetCommandTab(SupportedDocType, TabTitle);
                if (tab != null)
                {
                    _cmdMgr.RemoveCommandTab(tab);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Core: TeardownUI tab removal failed: " + ex.Message);
            }

            TryRemoveCommandGroup();
            Log.Info("Core: Toolbar UI and custom tabs stripped cleanly from Part workspaces.");
        }

        /// <summary>
        /// Ensures the tab[TabTitle] exists in the requested document type, containing only our
        /// single launch button. <c>forceRebuild=true</c> removes a pre-existing tab first.
        /// </summary>
        private void EnsureTabLayout(int docType, string title, bool forceRebuild)
        {
            try
            {
            // Without a manager or an activated command id there is no button to put on a tab.
            if (_cmdMgr == null || _fennetecCommandId == 0)
            {
                return;
            }

            CommandTab tab = _cmdMgr.GetCommandTab(docType, title);
            // An existing tab is kept as it is unless a rebuild is forced; its contents are not
            // checked.
            if (tab != null && forceRebuild)
            {
                _cmdMgr.RemoveCommandTab(tab);
                tab = null;
            }
            if (tab != null)
            {
                return;
            }

            // A new tab gets one box holding only the launch command, with its text shown below
            // the icon.
            tab = _cmdMgr.AddCommandTab(docType, title);
            CommandTabBox box = tab.AddCommandTabBox();
            box.AddCommands(new int[] { _fennetecCommandId },
                            new int[] { (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextBelow });
            Log.Info($"Core: Custom '{title}' tab established for workspace type: {docType}");
            }
            catch (Exception ex)
            {
                Log.Error($"Core: EnsureTabLayout failed for docType {docType}: {ex.Message}");
            }
        }

        /// <summary>
        /// Called by SolidWorks when the user clicks our Fennetec toolbar launch button.
        /// </summary>
        public void LaunchPanel()
        {
            // Does nothing but log when UIManager failed to construct.
            if (_uiManager == null) Log.Warn("Core: LaunchPanel: no palette to show.");
            _uiManager?.ShowShadowMenu();
        }

        /// <summary>
        /// The launch command's callback, named in BuildUI; the host calls it on a click.
        /// </summary>
        public void LaunchFennetecPanel() => LaunchPanel();

        /// <summary>
        /// The launch command's state callback, named in BuildUI; 1 is the host's "enabled".
        /// </summary>
        public int LaunchFennetecPanelEnabled() => 1;

        public void Start(object swApp, IntPtr swHwnd)
        {
            // Any exception from StartCore resets the adapter statics, the sketch delivery state
            // and the three probes, and shuts suggestions down. It then rethrows with throw;,
            // which keeps the original stack trace.
            try
            {
                StartCore(swApp, swHwnd);
            }
            catch
            {
                // Undo whatever was set up before the failure so nothing stale survives.
                try
                {
                    // Errors thrown by the cleanup itself are logged and swallowed, so the
                    // exception that propagates is the one from StartCore.
                    SolidWorksAdapter.Reset();
                    SketchEvents.ResetDeliveryState();
                    SketchEvents.PanelActiveProbe = null;
                    SketchEvents.CommandInfoProbe = null;
                    SketchEvents.OwnsWindowProbe = null;
                    _suggestionsReady = false;
                    _suggestions?.Shutdown();
                }
                catch (Exception cleanupEx)
                {
                    Log.Error("Cleanup after failed Start threw: " + cleanupEx.Message);
                }
                throw;
            }
        }

        private void StartCore(object swApp, IntPtr swHwnd)
        {
            // The cast throws for anything that is not ISldWorks, which sends Start into its
            // cleanup path.
            _swApp = (ISldWorks)swApp;
            _swHwnd = swHwnd;
            Telemetry.Screenshot.SwHwnd = swHwnd;
            SketchEvents.Initialize(swHwnd);
            // The suggestion pass's "palette still open?" probe — see SketchEvents.PanelActiveProbe.
            SketchEvents.PanelActiveProbe = () => UIManager.IsPanelActive;
            // The probes read static UIManager members, so they work whether or not a UIManager
            // instance gets built below.
            SketchEvents.CommandInfoProbe = app => GetRunningCommandInfo(app);
            SketchEvents.OwnsWindowProbe = UIManager.OwnsWindow;
            MainThread.Initialize(_swApp, swHwnd);
            // Stop calls RecoverAbandoned itself and then nulls this handler, so nothing routes
            // abandoned transactions after teardown begins.
            MainThread.AbandonedTransactionHandler = () => SolidWorksAdapter.RecoverAbandoned();
            MainThread.StepHold = () => SketchEvents.PassStepHold(_swApp);

            // A fresh session starts with no delivery state and no sketch contexts.
            SketchEvents.ResetDeliveryState();
            // Sketch contexts from an earlier session in the same process are discarded before any
            // event can register new ones.
            Conversion.SketchContextRegistry.Clear();

            Log.Info("Core started");

            try
            {
                // A Python failure is logged, not rethrown. Later Python calls each catch their
                // own exceptions, and InitializeTelemetry checks PythonEngine.IsInitialized first.
                PythonRuntime.Initialize();
                Log.Info("Python runtime initialized");
            }
            catch (Exception ex)
            {
                Log.Error("Python initialization failed: " + ex.Message);
            }

            // UI failures must not fail the entire startup
            try
            {
                // Pass the SW main-window HWND so the palettes get a native owner.
                _uiManager = CreateUIManager();
                // A UI failure leaves _uiManager null; every later use goes through the
                // null-conditional operator.
                Log.Info("UI initialized");
            }
            catch (Exception uiEx)
            {
                Log.Error("UI initialization failed: " + uiEx.Message);
            }

            try
            {
                // A subscription failure is logged and startup continues.
                SubscribeToSwEvents();
                Log.Info("SolidWorks events subscribed");
            }
            catch (Exception evtEx)
            {
                Log.Error("SolidWorks event subscription failed: " + evtEx.Message);
            }

            Log.Info("MainThread initialized");

            // Shadow rendering (OpenGL overlay for suggestion proposals)
            _shadowRenderer = new Renderer();
            // The renderer and Ops are created outside any try, so an exception here reaches
            // Start's cleanup and fails startup.
            SolidWorksAdapter.Ops = new SwOps();
            // New geometry replaces the overlay and null clears it. A repaint during a drag is
            // deferred to the idle tick through _overlayPendingRedraw; otherwise the view is
            // jiggled immediately.
            SolidWorksAdapter.OnShadowChanged = (List<GeometryGroup> geometry) =>
            {
                Log.Info($"OnShadowChanged: geometry={geometry != null}");
                if (geometry != null)
                {
                    _shadowRenderer.SetGeometry(geometry);
                }
                else
                {
                    _shadowRenderer.Clear();
                }

                if (IsLeftMouseButtonDown())
                {
                    _overlayPendingRedraw = true;
                }
                else
                {
                    JiggleViewToRedraw();
                }
            };

            // The degrees-of-freedom overlay is repainted immediately, without the mouse-button
            // check used for shadow changes.
            SolidWorksAdapter.OnDofChanged = (GeometryGroup dofGroup) =>
            {
                Log.Info($"OnDofChanged: group={dofGroup != null}");
                if (dofGroup != null)
                {
                    _shadowRenderer.SetDofGeometry(dofGroup);
                }
                else
                {
                    _shadowRenderer.ClearDof();
                }

                JiggleViewToRedraw();
            };

            Log.Info("Shadow renderer initialized");

            try
            {
                // Updater status is forwarded to the UI and dropped when no UIManager exists. A
                // false Initialize only logs a warning.
                _updaterManager = new UpdaterManager(status =>
                {
                    _uiManager?.SetUpdaterStatus(status);
                });
                if (!_updaterManager.Initialize())
                {
                    Log.Warn("Updater failed to initialize");
                }
            }
            catch (Exception updEx)
            {
                Log.Error("Updater initialization exception: " + updEx.Message);
            }

            // The accept work is queued to the main thread. It dismisses any running command,
            // applies the suggestion in Python, bumps the sketch revision, drops the cache, and
            // steps the state machine with SuggestionAccepted. The overlay is cleared in every
            // case.
            SolidWorksAdapter.OnAcceptSuggestion = (string groupId) =>
            {
                Log.Info($"OnAcceptSuggestion: {groupId}");
                MainThread.CallOnMain(() =>
                {
                    try
                    {
                        // A running command would block the apply; clear the selection to
                        // dismiss it first.
                        DismissActiveCommandBeforeApply();

                        // Null when Python returns None; the log then shows "applied" and no
                        // status line is set.
                        string msg;
                        using (Py.GIL())
                        {
                            dynamic adapter = Py.Import("addin.solidworks.python.solidworks_adapter");
                            PyObject resultPy = adapter.accept_suggestion(groupId);
                            msg = resultPy?.As<string>();
                            Log.Info($"AcceptSuggestion: {groupId} -> {msg ?? "applied"}");
                        }
                        // The revision is bumped before the snapshot, whose lazy Revision delegate
                        // then reads the post-apply value if the decision evaluates it.
                        BumpActiveSketchRevision();
                        // The suggestion was consumed — drop the cached copy so the refresh below
                        // can't bring it back.
                        SolidWorksAdapter.ClearSuggestionCache();
                        // The snapshot is taken after the apply, so InSketch reflects whether the
                        // sketch is still active.
                        var acceptCtx = SnapshotContext();
                        StepSuggestions(SuggestionSignal.SuggestionAccepted, acceptCtx);
                        // Surface the result line only when the sketch is still active.
                        if (msg != null && acceptCtx.InSketch)
                        {
                            _uiManager?.SetStatus(msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("AcceptSuggestion failed: " + ex.Message);
                    }
                    finally
                    {
                        // Runs even when the Python call throws, so a failed accept still removes
                        // its preview.
                        ClearShadowAndRedraw();
                    }
                });
            };

            // Feedback tracking: interactions are recorded on the SW main thread.
            SolidWorksAdapter.OnInteraction = (string groupId, string trigger) =>
            {
                // The interaction is recorded on the main thread; RecordInteractionOnMain swallows
                // its own errors.
                MainThread.CallOnMain(() => RecordInteractionOnMain(groupId, trigger));
            };

            SolidWorksAdapter.OnCancelSuggestion = (string groupId) =>
            {
                Log.Info($"OnCancelSuggestion: {groupId}");
                MainThread.CallOnMain(() =>
                {
                    try
                    {
                        bool cancelled;
                        using (Py.GIL())
                        {
                            dynamic adapter = Py.Import("addin.solidworks.python.solidworks_adapter");
                            // The dynamic result is converted to bool on assignment; a non-boolean
                            // return throws and is logged by the catch below.
                            cancelled = adapter.cancel_suggestion(groupId);
                            Log.Info($"CancelSuggestion: {groupId} -> {cancelled}");
                        }
                        // False means no transaction was open — this suggestion was only ever a
                        // shadow.
                        if (!cancelled)
                        {
                            Log.Info("CancelSuggestion: no transaction was open to cancel; this was just a shadow");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("CancelSuggestion failed: " + ex.Message);
                    }
                    finally
                    {
                        // The preview is removed whether or not a transaction was open or the call
                        // failed.
                        ClearShadowAndRedraw();
                    }
                });
            };

            // _suggestionsReady becomes true only if Initialize returns. A throw leaves it false,
            // so OnIdlePoll never drives the state machine.
            try
            {
                _suggestions = new Suggestions();
                _suggestions.Initialize(_swApp);
                _suggestionsReady = true;
                Log.Info("Suggestions system initialized");
            }
            catch (Exception sugEx)
            {
                Log.Error("Suggestions system initialization failed: " + sugEx.Message);
            }

            // Telemetry runs last because it uses both the Python runtime and the UIManager set up
            // above.
            InitializeTelemetry();
        }

        /// <summary>
        /// Kept out of StartCore so that a UI failure lands inside the caller's try. WPF does not
        /// run under Mono, so there the palette fails to start, as on a host without WPF.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private UIManager CreateUIManager() => Type.GetType("Mono.Runtime") == null
            ? new UIManager(_swHwnd)
            : throw new PlatformNotSupportedException("WPF does not run under Mono; no palette");

        /// <summary>
        /// Telemetry boot: seed the cached identity (MachineId + email), fire ADDIN_STARTED, and
        /// show the email prompt if the preferences ask for it.
        /// </summary>
        private void InitializeTelemetry()
        {
            // Stays false when Python is not running or any identity step throws, so no prompt is
            // shown in those cases.
            bool needsPrompt = false;
            try
            {
                if (PythonEngine.IsInitialized)
                {
                    using (Py.GIL())
                    {
                        dynamic adapter = Py.Import("addin.solidworks.python.solidworks_adapter");
                        // The machine id is handed to Python as the user id before the email
                        // preference is read.
                        adapter.set_user_id(Telemetry.MachineId.Get());
                        PyObject prefsEmail = adapter.get_user_email();
                        // A Python None becomes an empty email rather than null.
                        Telemetry.TelemetryBridge.UserEmail = prefsEmail.As<string>() ?? string.Empty;
                        PyObject prompt = adapter.should_prompt_for_email();
                        needsPrompt = prompt.As<bool>();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Telemetry: identity init failed: " + ex.Message);
            }

            // ADDIN_STARTED is sent even when identity setup failed.
            var started = new Dictionary<string, object> { ["platform"] = PlatformDetails() };
            Telemetry.TelemetryBridge.SendEvent("ADDIN_STARTED", started);

            if (needsPrompt)
            {
                // The dialog is queued to the main thread; without a UIManager nothing is shown.
                MainThread.CallOnMain(() =>
                {
                    try { _uiManager?.ShowEmailDialog(); }
                    catch (Exception ex) { Log.Warn("Telemetry: email prompt failed: " + ex.Message); }
                });
            }
        }

        /// <summary>
        /// "version" and "release" both come from Environment.OSVersion, and "machine" reflects the
        /// operating system's bitness, not the process's.
        /// </summary>
        private static Dictionary<string, object> PlatformDetails()
        {
            var os = Environment.OSVersion;
            return new Dictionary<string, object>
            {
                ["system"] = "Windows",
                ["version"] = os.Version.ToString(),
                ["release"] = os.VersionString,
                ["machine"] = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                ["host"] = "SolidWorks",
            };
        }

        /// <summary>
        /// Records a user interaction with the current suggestions. Runs on SW's main thread and
        /// never throws back to the caller.
        /// </summary>
        private static void RecordInteractionOnMain(string groupId, string trigger)
        {
            try
            {
                using (Py.GIL())
                {
                    dynamic adapter = Py.Import("addin.solidworks.python.solidworks_adapter");
                    adapter.record_interaction(groupId, trigger);
                }
            }
            catch (Exception ex)
            {
                Log.Error("RecordInteraction failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Teardown order matters. The abandoned transaction is recovered while the adapter still
        /// exists, and telemetry is flushed before the main-thread dispatcher stops. The probes are
        /// dropped before the UI shuts down, readiness is lowered before suggestions stop, and the
        /// adapter statics are reset only after a still-open transaction is aborted.
        /// </summary>
        public void Stop()
        {
            Log.Info("Core stopping");

            // Reclaim an abandoned transaction before anything else is torn down.
            SolidWorksAdapter.RecoverAbandoned();
            MainThread.AbandonedTransactionHandler = null;

            Telemetry.TelemetryBridge.SendEvent("ADDIN_STOPPED");
            // Shutdown takes a bound of 1000, after the ADDIN_STOPPED event has been queued.
            Telemetry.TelemetryBridge.Shutdown(1000);

            MainThread.Shutdown();

            UnsubscribeFromSwEvents();
            _updaterManager?.Dispose();
            _updaterManager = null;

            // Drop the UIManager probes before shutting the UI down.
            SketchEvents.PanelActiveProbe = null;
            SketchEvents.CommandInfoProbe = null;
            SketchEvents.OwnsWindowProbe = null;
            // After this, the null-conditional calls elsewhere become no-ops for any late
            // callback.
            _uiManager?.Shutdown();
            _uiManager = null;

            // Lowered before Shutdown, so OnIdlePoll and CancelSuggestionPass stop using
            // _suggestions first.
            _suggestionsReady = false;
            _suggestions?.Shutdown();
            _suggestions = null;

            // Abort a transaction that is still open.
            try
            {
                // Only an active transaction is aborted; a teardown failure is logged as a warning
                // and Stop continues.
                if (SolidWorksAdapter.CadTransaction.Active())
                {
                    SolidWorksAdapter.CadTransaction.Abort();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Transaction teardown on stop failed: " + ex.Message);
            }

            // Clear the SolidWorksAdapter statics (Ops/On* hooks and caches).
            SolidWorksAdapter.Reset();

            _shadowRenderer?.Dispose();
            _shadowRenderer = null;

            Log.Info("Core stopped");
            // Nulled last. From here on GetRunningCommandInfo returns (0, "", false), and
            // active-document reads return null.
            _swApp = null;
        }

        public void Dispose()
        {
            // Guards only Dispose; calling Stop directly has no such guard.
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            Stop();
        }

        /// <summary>
        /// Minimal init for running tests: a live <see cref="ISldWorks"/> ref and the
        /// <see cref="SwOps"/> operations. Nothing UI/python/eventing is set up.
        /// </summary>
        public void InitForTests(object swApp)
        {
            // Only the SolidWorks reference and adapter operations are set, so suggestions are
            // never ready and no callbacks are registered.
            _swApp = (ISldWorks)swApp;
            SolidWorksAdapter.Ops = new SwOps();
            Log.Info("Core initialized for tests (no normal functionality)");
        }

        /// <summary>
        /// Test entrypoint. Returns object[] {numFailed, output} where output is the test
        /// transcript.
        /// </summary>
        public object[] RunTests(bool unitOnly = false)
            => RunTestsFiltered(unitOnly, null);

        /// <summary>
        /// A fresh TestRunner is created per call. The failure count and transcript are packed into
        /// an object array, failure count first.
        /// </summary>
        public object[] RunTestsFiltered(bool unitOnly, string filter)
        {
            var runner = new TestRunner(_swApp);
            var (fail, output) = runner.RunTests(unitOnly, filter);
            return new object[] { fail, output };
        }

        /// <summary>
        /// Builds a sketch probe for the given slug — see <see cref="TestRunner.BuildProbe"/>.
        /// </summary>
        public object[] BuildSketchProbe(string slug)
            => new TestRunner(_swApp).BuildProbe(slug);

        /// <summary>
        /// Per-document subscriptions are rebuilt each time the active document changes; the
        /// handler always returns 0.
        /// </summary>
        private int OnActiveModelDocChanged()
        {
            Log.Info("Core: ActiveModelDocChangeNotify (active document changed)");
            // Re-subscribe per-document events now that a different (or new) document is active.
            SubscribeToActiveDocument();
            return 0;
        }

        private int OnFileOpened(string fileName)
        {
            Log.Info($"Core: File opened: {fileName}");
            SubscribeToActiveDocument();
            return 0;
        }

        /// <summary>
        /// Does nothing outside an active sketch; reason is only used in the log line.
        /// </summary>
        private void TriggerSuggestions(string reason)
        {
            var doc = _swApp?.ActiveDoc as ModelDoc2;
            var sketch = doc?.SketchManager?.ActiveSketch;
            if (doc == null || sketch == null)
            {
                return;
            }

            Log.Debug($"Core: {reason} — triggering suggestions");
            // Same path as a sketch modification.
            SketchEvents.NotifySketchModified(_swApp, doc, sketch);
        }

        /// <summary>
        /// Bump the revision on the currently active sketch only.
        /// </summary>
        private void BumpActiveSketchRevision()
        {
            // Outside a sketch there is no revision to bump, and the call is skipped.
            var doc = _swApp?.ActiveDoc as ModelDoc2;
            var sketch = doc?.SketchManager?.ActiveSketch;
            if (doc != null && sketch != null)
            {
                SketchEvents.BumpSketchRevision(_swApp, doc, sketch);
            }
        }

        /// <summary>
        /// Clear the suggestions and prompt the user to press Esc to get fresh ones.
        /// </summary>
        private void ClearSuggestionsForActiveTool()
        {
            // Unlike ClearAll, this keeps the suggestion cache and leaves a status hint in the
            // panel.
            _uiManager?.SetStatus("Press Esc to get suggestions");
            ClearPanelAndShadow(clearCache: false);
        }

        /// <summary>
        /// Drop the panel and shadow, optionally with the cached suggestions, and schedule an
        /// overlay redraw.
        /// </summary>
        private void ClearPanelAndShadow(bool clearCache)
        {
            // Clearing also cancels any pending pass with a fixed reason text.
            ClearSuggestions(clearCache, "the suggestions were cleared");
            // The overlay is redrawn on the next idle tick (DriveSuggestions), never mid-drag.
            _overlayPendingRedraw = true;
        }

        /// <summary>
        /// Clear suggestions from the panel and the shadow, optionally drop the suggestion cache,
        /// and cancel a pending suggestion pass with <paramref name="reason"/>.
        /// </summary>
        private void ClearSuggestions(bool clearCache, string reason)
        {
            // An empty list, not null, is handed to the panel.
            _uiManager?.SetSuggestions(new List<SuggestionReference>());
            _shadowRenderer?.Clear();
            if (clearCache)
            {
                SolidWorksAdapter.ClearSuggestionCache();
            }
            CancelSuggestionPass(reason);
        }

        /// <summary>
        /// Cancel a suggestion pass still pending (see <see cref="Suggestions.CancelPass"/>);
        /// errors are logged.
        /// </summary>
        private void CancelSuggestionPass(string reason)
        {
            // Before Suggestions is initialized or after Stop lowers the flag, there is no pass to
            // cancel.
            if (!_suggestionsReady)
            {
                return;
            }
            Interop.Attempt.OrLog("CancelSuggestionPass", () => _suggestions?.CancelPass(reason));
        }

        /// <summary>
        /// If a command is still running, clear the selection to dismiss it before a suggestion
        /// is applied; logs when the command stays active.
        /// </summary>
        private void DismissActiveCommandBeforeApply()
        {
            // No running command, or no active document, means there is nothing to dismiss.
            var (cmdId, cmdName, cmdActive) = GetRunningCommandInfo();
            if (!cmdActive)
            {
                return;
            }
            var doc = _swApp?.ActiveDoc as ModelDoc2;
            if (doc == null)
            {
                return;
            }
            Log.Info($"OnAcceptSuggestion: command active (id={cmdId} '{cmdName}') — clearing selection " +
                     "to dismiss it before apply");

            // Clearing the selection is the only dismissal attempted. The command is queried again
            // just for the log, and the apply goes ahead either way.
            doc.ClearSelection2(true);
            var (cmdIdAfter, cmdNameAfter, cmdActiveAfter) = GetRunningCommandInfo();
            if (cmdActiveAfter)
            {
                Log.Warn($"OnAcceptSuggestion: command still active (id={cmdIdAfter} '{cmdNameAfter}') " +
                         "after clearing selection — applying anyway");
            }
        }

        /// <summary>
        /// Only logs the running command; it changes no state.
        /// </summary>
        private int OnCommandOpenPre(int command, int userCommand)
        {
            if (SketchEvents.IsSuppressed)
            {
                return 0;
            }
            var (cmdId, cmdName, cmdActive) = GetRunningCommandInfo();
            Log.Debug($"Core: CommandOpenPreNotify(command={command}, userCommand={userCommand})" +
                      $" cmdActive={cmdActive} id={cmdId} name='{cmdName}'");
            return 0;
        }

        private int OnCommandClose(int command, int reason)
        {
            // Recorded before the suppression check, so commands closing inside the add-in's own
            // transaction are noted as well.
            UndoDiagnostics.NoteCommandClosed();

            // Commands closing inside our own transaction are ignored.
            if (SketchEvents.IsSuppressed)
            {
                Log.Debug($"Core: OnCommandClose(command={command}) ignored — Fennetec transaction active");
                return 0;
            }

            // Hop to the SW main thread before reading command state.
            MainThread.CallOnMain(() => ProcessCommandCloseDeferred(command, reason));
            return 0;
        }

        private void ProcessCommandCloseDeferred(int command, int reason)
        {
            // Checked again because the add-in's own transaction may have started between queueing
            // and running.
            if (SketchEvents.IsSuppressed)
            {
                return;
            }
            var (cmdId, cmdName, cmdActive) = GetRunningCommandInfo();
            // An unknown reason value prints as its number, since Enum.ToString falls back to the
            // numeric value.
            string reasonStr = ((swPropertyManagerPageCloseReasons_e)reason).ToString();
            int selCount = SketchEvents.SelectedObjectCount(_swApp?.ActiveDoc as ModelDoc2);
            Log.Debug($"Core: CommandCloseNotify(command={command}, reason={reasonStr}) (deferred)" +
                      $" cmdActive={cmdActive} id={cmdId} name='{cmdName}' selCount={selCount}");
            MaybeEmitCommandCreated(cmdId, cmdName, cmdActive);
        }

        // Idle poll: drives the suggestion state machine unless suppressed or not ready.
        private int OnIdlePoll()
        {
            // Ticks during the add-in's own transactions, or before suggestions are ready, are
            // skipped entirely, pending flags included.
            if (SketchEvents.IsSuppressed || !_suggestionsReady)
            {
                return 0;
            }
            DriveSuggestions();
            return 0;
        }

        private void DriveSuggestions()
        {
            // One snapshot per tick; every signal stepped in this tick sees the same context.
            SuggestionContext ctx = SnapshotContext();
            // Overlay redraw only when idle — never mid-drag.
            if (_overlayPendingRedraw && ctx.InSketch && !IsLeftMouseButtonDown())
            {
                // A deferred repaint waits until a sketch is active and the left button is up.
                JiggleViewToRedraw();
            }

            // A document change while in a sketch deactivates the sketch.
            if (_ssmPendingDocChange)
            {
                _ssmPendingDocChange = false;
                // Clearing _ssmWasInSketch here lets the next branch re-enter in the same tick.
                // For example, if the new document also has an active sketch, SketchDeactivated is
                // stepped first and then SketchActivated.
                if (_ssmWasInSketch)
                {
                    _ssmWasInSketch = false;
                    _ssmPendingSolved = false;
                    _ssmPendingUndoRedoDone = false;
                    StepSuggestions(SuggestionSignal.SketchDeactivated, ctx);
                    _lastActiveSketch = null;
                }
            }

            // The sketch is read again from the live document; outside a sketch it is null.
            var doc = _swApp?.ActiveDoc as ModelDoc2;
            var sketch = ctx.InSketch
                ? (doc?.SketchManager?.ActiveSketch)
                : null;

            if (ctx.InSketch && !_ssmWasInSketch)
            {
                // A sketch appeared this tick.
                _ssmWasInSketch = true;
                _ssmPendingSolved = false;
                _ssmPendingUndoRedoDone = false;
                _lastActiveSketch = sketch;
                // The sketch notification is skipped when the live read found no sketch, but the
                // state machine still gets SketchActivated.
                if (doc != null && _lastActiveSketch != null)
                {
                    SketchEvents.NotifySketchActivated(_swApp, doc, _lastActiveSketch);
                }
                StepSuggestions(SuggestionSignal.SketchActivated, ctx);
            }
            else if (ctx.InSketch && _ssmWasInSketch && sketch != null && !object.Equals(sketch, _lastActiveSketch))
            {
                // The sketch instance changed while staying in sketch mode — deactivate the
                // previous sketch and activate the new one in a single tick.
                _ssmPendingSolved = false;
                // Pending solve and undo/redo flags belong to the previous sketch, so both are
                // dropped before the switch.
                _ssmPendingUndoRedoDone = false;
                // The old sketch is deactivated before the new one is activated; equality is
                // tested with object.Equals on the two references.
                SketchEvents.NotifySketchDeactivated(_swApp, doc, _lastActiveSketch);
                _lastActiveSketch = sketch;
                if (doc != null)
                {
                    SketchEvents.NotifySketchActivated(_swApp, doc, _lastActiveSketch);
                }
                StepSuggestions(SuggestionSignal.SketchActivated, ctx);
                return;     // skip the rest of the pass; next tick resumes with the new sketch active
            }
            else if (!ctx.InSketch && _ssmWasInSketch)
            {
                // The active sketch was closed this tick.
                _ssmWasInSketch = false;
                // Pending flags are discarded, so a solve or undo that landed just before leaving
                // the sketch produces no signal.
                _ssmPendingSolved = false;
                _ssmPendingUndoRedoDone = false;
                // The state machine is stepped before the sketch notification, and
                // _lastActiveSketch is cleared only after both.
                StepSuggestions(SuggestionSignal.SketchDeactivated, ctx);
                SketchEvents.NotifySketchDeactivated(_swApp, doc, _lastActiveSketch);
                _lastActiveSketch = null;
                return;     // skip the rest of the pass; next tick resumes with null lastActiveSketch
            }

            // Priority: completed undo/redo > pending solve > steady tick.
            if (_ssmPendingUndoRedoDone)
            {
                // Only one signal goes out per steady tick. If both flags are set,
                // UndoRedoCompleted is stepped and the pending solve is discarded without a Solved
                // signal.
                _ssmPendingUndoRedoDone = false;
                StepSuggestions(SuggestionSignal.UndoRedoCompleted, ctx);
                _ssmPendingSolved = false;
            }
            else if (_ssmPendingSolved)
            {
                _ssmPendingSolved = false;
                StepSuggestions(SuggestionSignal.Solved, ctx);
            }
            else
            {
                // With no pending work, each idle poll still steps Tick.
                StepSuggestions(SuggestionSignal.Tick, ctx);
            }
        }

        /// <summary>
        /// Snapshot the world the state machine observes — see <see cref="SuggestionContext"/>.
        /// The selection count is only read when a sketch is active, no command is running, the
        /// panel is open and nothing is suppressed or being undone.
        /// </summary>
        private SuggestionContext SnapshotContext()
        {
            // Capture the doc once so the revision read later resolves against the same sketch.
            var doc = _swApp?.ActiveDoc as ModelDoc2;
            var sketch = doc?.SketchManager?.ActiveSketch;
            bool inSketch = sketch != null;
            // Command info is only queried while a sketch is active; outside one it is treated as
            // inactive.
            bool commandActive = inSketch && GetRunningCommandInfo().cmdActive;
            // Probe absent = panel treated as open.
            bool panelOpen = SketchEvents.PanelActiveProbe?.Invoke() ?? true;
            bool suppressed = SketchEvents.IsSuppressed;
            bool undoActive = _userUndoActive || _userRedoActive;
            // The count is 0 whenever any condition fails. For example, with the panel closed and
            // three items selected, the snapshot still reports 0.
            int selection = inSketch && !commandActive && panelOpen && !suppressed && !undoActive
                ? SketchEvents.SelectedObjectCount(doc) : 0;
            // The revision is a delegate over the doc and sketch captured here, so a later call
            // reads this sketch even if the active one has changed since.
            return new SuggestionContext(inSketch, commandActive, selection, panelOpen, suppressed,
                                         undoActive, () => SketchEvents.GetSketchRevision(doc, sketch));
        }

        /// <summary>
        /// Apply one state-machine transition: adopt the new state first, then execute the
        /// resulting decision unless it is no action.
        /// </summary>
        private void StepSuggestions(SuggestionSignal signal, in SuggestionContext ctx)
        {
            // A sketch activation starts with an empty suggestion cache.
            if (signal == SuggestionSignal.SketchActivated)
            {
                // The cache is emptied before the machine chooses an action for the new sketch.
                SolidWorksAdapter.ClearSuggestionCache();
            }

            // The new state is adopted before Execute runs, so an exception in Execute leaves the
            // machine already advanced.
            var transition = _ssm.DetermineTransition(signal, ctx);
            _ssm.ApplyTransition(transition);
            if (transition.Action != SuggestionAction.None)
            {
                // Execute is reached only for actions other than None.
                var decision = SuggestionDecision.Of(transition.Action, transition.Reason);
                Execute(decision, ctx);
            }
        }

        /// <summary>
        /// Execute one decision's UI/Python effects.
        /// </summary>
        private void Execute(in SuggestionDecision d, in SuggestionContext ctx)
        {
            // Returns early on None, matching the filter in StepSuggestions.
            if (d.Action == SuggestionAction.None)
            {
                return;
            }
            // The revision delegate is evaluated only for Restore and Recompute; other actions log
            // "-".
            string rev = d.Action == SuggestionAction.Restore || d.Action == SuggestionAction.Recompute
                ? ctx.Revision().ToString()
                : "-";
            Log.Debug($"Core: DECISION action={d.Action} reason={d.Reason}" +
                      $" inSketch={ctx.InSketch} cmd={ctx.CommandActive} sel={ctx.SelectionCount}" +
                      $" panel={ctx.PanelOpen} supp={ctx.Suppressed} rev={rev}");
            switch (d.Action)
            {
                // Keeps the cache and shows the Esc hint; the other actions clear the status line
                // instead.
                case SuggestionAction.ClearForTool:
                    ClearSuggestionsForActiveTool();
                    break;
                case SuggestionAction.Dismiss:
                    // Only the status line is cleared; the panel and overlay stay as they are.
                    _uiManager?.SetStatus(null);
                    break;
                case SuggestionAction.Restore:
                    _uiManager?.SetStatus(null);
                    SolidWorksAdapter.RestoreLastSuggestions();
                    break;
                case SuggestionAction.Recompute:
                    _uiManager?.SetStatus(null);
                    // The decision's reason is passed through and only appears in
                    // TriggerSuggestions' log line.
                    TriggerSuggestions(d.Reason);
                    break;
                // ClearAll and ClearStale have identical effects: the status, panel, overlay and
                // cache are cleared, and a repaint is scheduled.
                case SuggestionAction.ClearAll:
                    _uiManager?.SetStatus(null);
                    ClearPanelAndShadow(clearCache: true);
                    break;
                case SuggestionAction.ClearStale:
                    _uiManager?.SetStatus(null);
                    ClearPanelAndShadow(clearCache: true);
                    break;
            }
        }

        /// <summary>
        /// Renders the shadow geometry when the view's buffers are swapped.
        /// </summary>
        private int OnBufferSwap()
        {
            // Draws only when geometry is loaded; the handler always returns 0.
            if (_shadowRenderer?.HasGeometry == true)
            {
                _shadowRenderer.Render();
            }
            return 0;
        }

        /// <summary>
        /// Clears the preview and repaints straight away, even while the left button is held.
        /// </summary>
        private void ClearShadowAndRedraw()
        {
            _shadowRenderer?.Clear();
            JiggleViewToRedraw();
        }

        /// <summary>
        /// Force a repaint by zooming in and back out by an imperceptible factor.
        /// </summary>
        private void JiggleViewToRedraw()
        {
            // With no view, the pending-redraw flag stays set for a later attempt.
            if (_activeModelView == null)
            {
                return;
            }

            try
            {
                // The second factor is the reciprocal of the first (1 / 1.0001 =
                // 0.99990000999900...), so the net zoom returns to its original value while still
                // forcing a repaint.
                _activeModelView.ZoomByFactor(1.0001);
                _activeModelView.ZoomByFactor(0.9999000099990001);
                // Cleared only after both zooms succeed; a failure leaves the repaint pending.
                _overlayPendingRedraw = false;
            }
            catch (Exception ex)
            {
                Log.Error("JiggleViewToRedraw failed: " + ex.Message);
            }
        }

        private static bool IsLeftMouseButtonDown()
        {
            // Reads the physical left-button state through InputInterop.
            return Interop.InputInterop.IsDown(Interop.InputInterop.VK_LBUTTON);
        }

        private int OnDynamicHighlight(bool highlightOn)
        {
            // Highlight changes are only reported to MainThread; the handler always returns 0.
            MainThread.NoteHighlightChange();

            return 0;
        }

        private int OnUserSelectionPost()
        {
            // Selections made by the add-in's own transaction are ignored before any work is
            // queued.
            if (SketchEvents.IsSuppressed)
            {
                Log.Debug("Core: UserSelectionPostNotify ignored — Fennetec transaction active");
                return 0;
            }

            // Hop to the SW main thread before reading command/selection state.
            MainThread.CallOnMain(ProcessUserSelectionDeferred);
            return 0;
        }

        private void ProcessUserSelectionDeferred()
        {
            if (SketchEvents.IsSuppressed)
            {
                return;
            }
            // Every user selection clears the panel and overlay but keeps the cache. While the
            // button is held, the repaint is left to the pending flag that ClearPanelAndShadow
            // set.
            ClearPanelAndShadow(clearCache: false);
            if (!IsLeftMouseButtonDown())
            {
                JiggleViewToRedraw();
            }
            // The command state read here decides whether COMMAND_CREATED is sent.
            var (cmdId, cmdName, cmdActive) = GetRunningCommandInfo();
            Log.Debug("Core: OnUserSelectionPost (deferred)" +
                      $" cmdActive={cmdActive} id={cmdId} name='{cmdName}'");
            MaybeEmitCommandCreated(cmdId, cmdName, cmdActive);
            // Report the user's current selection.
            EmitSelectionChanged();
        }

        private int OnActiveDocChange()
        {
            // Only logs the running command; it changes no state.
            var (cmdId, cmdName, cmdActive) = GetRunningCommandInfo();
            Log.Debug($"Core: ActiveDocChangeNotify (active window changed) cmdActive={cmdActive} id={cmdId} name='{cmdName}'");
            return 0;
        }

        private int OnDocumentLoad(string docTitle, string docPath)
        {
            var (cmdId, cmdName, cmdActive) = GetRunningCommandInfo();
            Log.Debug($"Core: DocumentLoadNotify cmdActive={cmdActive} id={cmdId} name='{cmdName}'");
            return 0;
        }

        private int OnFileOpenNotify2(string fileName)
        {
            var (cmdId, cmdName, cmdActive) = GetRunningCommandInfo();
            Log.Debug($"Core: FileOpenNotify2 cmdActive={cmdActive} id={cmdId} name='{cmdName}'");
            return 0;
        }

        private int OnSketchSolve(string featName)
        {
            // Solves inside our own transaction are ignored.
            if (SketchEvents.IsSuppressed)
            {
                Log.Debug($"Core: SketchSolve ({featName}) ignored — Fennetec transaction active");
                return 0;
            }

            // Solves caused by a user undo or redo are dropped; the post notify queues
            // UndoRedoCompleted for them instead.
            if (_userUndoActive || _userRedoActive)
            {
                Log.Debug($"Core: SketchSolve ({featName}) ignored — user undo/redo in flight");
                return 0;
            }

            // The next tick handles the solve.
            _ssmPendingSolved = true;
            // The revision is bumped immediately in the callback, while the Solved signal waits
            // for the next tick.
            BumpActiveSketchRevision();
            return 0;
        }

        private int OnUndoPreNotify()
        {
            if (SketchEvents.IsSuppressed)
            {
                return 0;
            }

            // The change is noted before the freeze flag is raised.
            SketchEvents.NoteChange();
            _userUndoActive = true;
            Log.Debug("Core: user Undo started — freezing suggestions");
            return 0;
        }

        private int OnUndoPostNotify()
        {
            // The flag is lowered before any check, so it never sticks. A post notify without a
            // matching pre, as when the pre was suppressed, queues nothing.
            bool mine = _userUndoActive;
            _userUndoActive = false;

            if (SketchEvents.IsSuppressed || !mine)
            {
                return 0;
            }

            Log.Debug("Core: user Undo finished — queueing stale-suggestion clear");
            _ssmPendingUndoRedoDone = true;
            return 0;
        }

        private int OnRedoPreNotify()
        {
            if (SketchEvents.IsSuppressed)
            {
                return 0;
            }

            SketchEvents.NoteChange();
            _userRedoActive = true;
            Log.Debug("Core: user Redo started — freezing suggestions");
            return 0;
        }

        private int OnRedoPostNotify()
        {
            // Same pairing as undo: the flag always drops, and only a redo whose pre notify raised
            // it queues the clear.
            bool mine = _userRedoActive;
            _userRedoActive = false;

            if (SketchEvents.IsSuppressed || !mine)
            {
                return 0;
            }

            Log.Debug("Core: user Redo finished — queueing stale-suggestion clear");
            _ssmPendingUndoRedoDone = true;
            return 0;
        }

        private void MaybeEmitCommandCreated(int cmdId, string cmdName, bool cmdActive)
        {
            if (SketchEvents.IsSuppressed)
            {
                return;
            }
            // Sent only while a command is running; a closed or absent command emits nothing.
            if (!cmdActive)
            {
                return;
            }
            // A null command name is sent as an empty string.
            var fields = new Dictionary<string, object>
            {
                ["command"] = cmdName ?? string.Empty,
                ["command_id"] = cmdId,
            };
            Telemetry.TelemetryBridge.SendEvent("COMMAND_CREATED", fields);
        }

        /// <summary>
        /// Emit a SELECTION_CHANGED event with the current selection size + entity types, and
        /// pass the selected sketch ids to the Python suggestions. Skipped while suppressed.
        /// </summary>
        private void EmitSelectionChanged()
        {
            if (SketchEvents.IsSuppressed)
            {
                return;
            }
            var doc = _swApp?.ActiveDoc as ModelDoc2;
            var selMgr = doc?.SelectionManager as SelectionMgr;
            int count = SketchEvents.SelectedObjectCount(doc);
            var types = new List<string>(count);
            var selectionIds = new List<string>(count);
            // Selection indexes are 1-based, running up to the count.
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    // A mark of -1 reads each item regardless of its selection mark.
                    int t = selMgr.GetSelectedObjectType3(i, -1);
                    types.Add(((swSelectType_e)t).ToString());
                    // Items without an id are left out, so selectionIds can be shorter than count.
                    string selId = Conversion.SwFrom.GetId(doc, selMgr.GetSelectedObject6(i, -1));
                    if (!string.IsNullOrEmpty(selId))
                    {
                        selectionIds.Add(selId);
                    }
                }
                catch (Exception)
                {
                    // A "?" keeps types aligned with indexes when the type read failed. For
                    // example, if item 2 throws in GetSelectedObjectType3, types becomes [t1,
                    // "?"]. A failure after the type was added adds no placeholder.
                    if (types.Count < i)
                    {
                        types.Add("?");
                    }
                }
            }
            // The event carries only the count and types; the ids go to Python instead.
            var fields = new Dictionary<string, object>
            {
                ["selection_count"] = count,
                ["selection_types"] = types,
            };
            Telemetry.TelemetryBridge.SendEvent("SELECTION_CHANGED", fields);

            // Push the current selection's sketch ids to the Python suggestions, only when
            // non-empty.
            if (selectionIds.Count > 0)
            {
                try
                {
                    using (Py.GIL())
                    {
                        dynamic adapter = Py.Import("addin.solidworks.python.solidworks_adapter");
                        // The Python call is made only when at least one id was found, and a
                        // failure there only logs a warning.
                        adapter.update_selections(selectionIds);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("EmitSelectionChanged: update_selections failed: " + ex.Message);
                }
            }
        }

        private (int cmdId, string cmdName, bool cmdActive) GetRunningCommandInfo()
        {
            // Uses the current _swApp, which is null after Stop and then yields the default
            // result.
            return GetRunningCommandInfo(_swApp);
        }

        /// <summary>
        /// Static variant of the running-command query that takes the <see cref="ISldWorks"/>
        /// explicitly. Errors are logged and yield an inactive command.
        /// </summary>
        public static (int cmdId, string cmdName, bool cmdActive) GetRunningCommandInfo(ISldWorks app)
        {
            // These defaults are returned when app is null or the call throws: (0, "", false).
            int cmdId = 0;
            string cmdName = "";
            bool cmdActive = false;
            try
            {
                // The out values are written through these locals, so a throw keeps whatever was
                // assigned before it.
                app?.GetRunningCommandInfo(out cmdId, out cmdName, out cmdActive);
            }
            catch (Exception ex)
            {
                Log.Error("GetRunningCommandInfo failed: " + ex.Message);
            }
            return (cmdId, cmdName, cmdActive);
        }
    }
}
