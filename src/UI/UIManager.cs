/*
 * Runs the floating suggestion panel on a dedicated STA thread with its own WPF dispatcher.
 * Adapter callbacks, sketch events and the keyboard hook all reach the panel by marshalling onto
 * that dispatcher. The _shown pair tracks which suggestion is on screen and since when. Showing a
 * suggestion opens it. Accept, reject, navigation or replacement closes it exactly once, and each
 * close sends telemetry and an interaction callback. The class also toggles the DOF highlight for
 * the sketch under edit, keeps the constraint pill current and hosts the feedback and e-mail
 * dialogs. Construct it once with the SolidWorks window handle; Shutdown undoes the subscriptions
 * and stops the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Interop;
using SolidWorks.Interop.sldworks;
using Fennetec.Addin.SW.Input;
using Fennetec.Addin.SW.Python;
using Fennetec.Addin.SW.Core.Sketch;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;
using Fennetec.Addin.SW.Common;
using Fennetec.Addin.SW.Telemetry;

namespace Fennetec.Addin.SW.UI
{
    /// <summary>
    /// Manages the shadow menu UI on a separate STA thread.
    /// </summary>
    public class UIManager
    {
        private ShadowMenu _shadowMenu;
        private Thread _uiThread;
        /// <summary>
        /// Assigned on the UI thread once it starts running. Until then every _uiDispatcher?.Invoke
        /// or BeginInvoke below does nothing, so updates that arrive earlier are dropped.
        /// </summary>
        private Dispatcher _uiDispatcher;
        private readonly IntPtr _swHwnd;
        private Keyboard _keyboard;

        // True while the shadow menu is shown.
        private static volatile bool _isPanelActive;

        // Read by any thread, written once the panel's HWND exists.
        private static IntPtr _panelHwnd;

        /// <summary>
        /// Static, so the flag is shared by every instance. Show sets it, Hide and Close clear it,
        /// and Shutdown clears it first.
        /// </summary>
        public static bool IsPanelActive => _isPanelActive;

        /// <summary>True if hwnd is our panel. Safe off the UI thread.</summary>
        public static bool OwnsWindow(IntPtr hwnd)
        {
            // Volatile.Read pairs with the Volatile.Write calls on the UI thread and in Shutdown,
            // so the keyboard hook thread sees the current handle.
            IntPtr panel = Volatile.Read(ref _panelHwnd);
            // The zero check keeps a zero hwnd from matching while no panel handle is stored, both
            // before Show and after Shutdown.
            return hwnd != IntPtr.Zero && hwnd == panel;
        }

        // Shadow observation: the rejection signal is (what was shown, for how long, then
        // what followed). Set on render, cleared on the single emit point so a shadow counts
        // exactly once no matter which transition ends it.
        private (SuggestionReference Suggestion, DateTime ShownAt)? _shown;

        // DOF observation: set while the DOF highlight is shown for the active sketch.
        private string _currentSketchToken;
        /// <summary>
        /// Non-null exactly while the DOF highlight is on. It is both the on/off state for
        /// OnShadowMenuDof and the start time for the dismissal duration.
        /// </summary>
        private DateTime? _dofActiveSince;

        /// <summary>
        /// Returns at once; the panel, its handle and the dispatcher appear later, when the started
        /// thread reaches them.
        /// </summary>
        public UIManager(IntPtr swHwnd)
        {
            _swHwnd = swHwnd;

            // Subscribe to suggestion updates
            SolidWorksAdapter.OnSuggestionsUpdated = SetSuggestions;

            // Track the sketch under edit to keep its constraint status current.
            SketchEvents.SketchModified += OnSketchModified;
            SketchEvents.SketchActivated += OnSketchActivated;
            SketchEvents.SketchDeactivated += OnSketchDeactivated;

            // Create UI thread with STA apartment state (required for WPF)
            _uiThread = new Thread(() =>
            {
                try
                {
                    // Captured inside the thread, so this is the dispatcher of the new STA thread
                    // and not of the caller.
                    _uiDispatcher = Dispatcher.CurrentDispatcher;

                    _shadowMenu = new ShadowMenu();
                    // Handlers are wired before Show so the first click on the visible panel is
                    // already handled.
                    RegisterUIEvents();
                    _shadowMenu.SetSolidWorksOwner(_swHwnd);

                    // Position in top-right corner of SolidWorks
                    _shadowMenu.PositionRelativeToSolidWorks(_swHwnd);

                    // Keyboard shortcuts; OwnsWindow identifies our panel
                    _keyboard = new Keyboard(_swHwnd, OwnsWindow);
                    _keyboard.KeyPressed += OnKeyPressed;
                    _keyboard.Install();

                    _shadowMenu.Show();

                    // WindowInteropHelper.Handle is only non-zero once the window has been shown,
                    // so the handle is published after Show.
                    Volatile.Write(ref _panelHwnd, new WindowInteropHelper(_shadowMenu).Handle);

                    // Start with panel active since it's shown by default
                    _isPanelActive = true;

                    TelemetryBridge.SendEvent("PALETTE_OPENED");

                    // Blocks and pumps this thread's messages until InvokeShutdown is called in
                    // Shutdown.
                    Dispatcher.Run();
                }
                catch (Exception ex)
                {
                    // Any failure during setup or inside the message loop ends the thread. It is
                    // logged, and the panel stays unavailable.
                    Log.Error($"UI thread error: {ex.Message}");
                }
            });
            _uiThread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive if Shutdown never joins it.
            _uiThread.IsBackground = true;
            _uiThread.Start();
        }

        public void Shutdown()
        {
            TelemetryBridge.SendEvent("PALETTE_CLOSED");

            // Clear immediately so other threads see the panel as gone
            _isPanelActive = false;
            // From here on OwnsWindow returns false for every handle.
            Volatile.Write(ref _panelHwnd, IntPtr.Zero);

            // The keyboard is disposed before the dispatcher stops, so no new shortcuts are
            // marshalled to a dispatcher that is shutting down.
            _keyboard?.Dispose();
            _keyboard = null;
            SolidWorksAdapter.OnSuggestionsUpdated = null;
            SketchEvents.SketchModified -= OnSketchModified;
            SketchEvents.SketchActivated -= OnSketchActivated;
            SketchEvents.SketchDeactivated -= OnSketchDeactivated;

            if (_uiDispatcher != null)
            {
                try
                {
                    // Detach UI event handlers before shutting down the dispatcher.
                    UnregisterUIEvents();

                    _uiDispatcher.InvokeShutdown();
                    // Waits at most one second. After that the method carries on whether or not
                    // the thread has exited.
                    _uiThread?.Join(1000);
                }
                catch (Exception ex)
                {
                    Log.Error($"Error shutting down UI: {ex.Message}");
                }
            }
            // With these fields null, later calls such as SetStatus or SetSuggestions become
            // no-ops through their null checks.
            _shadowMenu = null;
            _uiDispatcher = null;
            _uiThread = null;
        }

        public void SetStatus(string message)
        {
            // Invoke blocks the caller until the panel has been updated. A null message is shown
            // as an empty string.
            _uiDispatcher?.Invoke(() =>
            {
                _shadowMenu?.SetStatus(message ?? "");
            });
        }

        /// <summary>
        /// Registered as the adapter's suggestion callback. It runs synchronously on the UI thread,
        /// closing the old observation, rendering the list and then opening an observation for the
        /// first entry.
        /// </summary>
        public void SetSuggestions(List<SuggestionReference> suggestions)
        {
            _uiDispatcher?.Invoke(() =>
            {
                // Shown-but-unanswered → the suggestion loop replaced it
                if (_shown.HasValue)
                {
                    OnShadowDismissed(trigger: "UNKNOWN");
                }

                _shadowMenu?.SetSuggestions(suggestions);

                // First suggestion is now visible to the user
                if (suggestions != null && suggestions.Count > 0)
                {
                    // A null or empty list leaves _shown null, so nothing counts as shown until
                    // the next non-empty list arrives.
                    OnShadowShown(suggestions[0], openTrigger: "UNKNOWN");
                }
            });
        }

        public void ShowShadowMenu()
        {
            // The flag is set before the dispatcher call, so other threads see the panel as active
            // slightly before it appears. ResetPosition runs before every Show.
            _isPanelActive = true;
            _uiDispatcher?.Invoke(() =>
            {
                _shadowMenu?.ResetPosition();
                _shadowMenu?.Show();
            });
        }

        public void HideShadowMenu()
        {
            _isPanelActive = false;
            _uiDispatcher?.Invoke(() =>
            {
                _shadowMenu?.Hide();
            });
        }

        public void SetUpdaterStatus(UpdaterStatus status)
        {
            // BeginInvoke lets the caller continue without waiting. _shadowMenu is checked inside
            // the delegate because Shutdown may have cleared it by the time it runs.
            _uiDispatcher?.BeginInvoke(new Action(() =>
            {
                if (_shadowMenu == null) return;

                if (status == UpdaterStatus.Staged)
                {
                    // Only Staged shows the banner; every other status hides it.
                    _shadowMenu.ShowUpdateBanner("Update ready: restart SolidWorks");
                }
                else
                {
                    _shadowMenu.HideUpdateBanner();
                }
            }));
        }

        /// <summary>
        /// Panel Accept from user click.
        /// </summary>
        private void OnShadowMenuAccept(object s, EventArgs e) => OnShadowMenuAccept(InteractionSource.Panel);
        /// <summary>
        /// These one-line wrappers map each panel click onto the shared handler, tagged as a Panel
        /// interaction so the triggers read PANEL_*.
        /// </summary>
        private void OnShadowMenuCancel(object s, EventArgs e) => OnShadowMenuCancel(InteractionSource.Panel);
        private void OnShadowMenuPrev(object s, EventArgs e) => OnShadowMenuPrev(InteractionSource.Panel);
        private void OnShadowMenuNext(object s, EventArgs e) => OnShadowMenuNext(InteractionSource.Panel);
        private void OnShadowMenuClose(object s, EventArgs e) => OnShadowMenuClose(InteractionSource.Panel);
        private void OnShadowMenuDof(object s, EventArgs e) => OnShadowMenuDof(InteractionSource.Panel);

        /// <summary>Single authority for reject semantics, regardless of surface.</summary>
        private void RejectCurrentSuggestion(string trigger)
        {
            // Close the shadow observation before the suggestion is answered
            OnShadowDismissed(trigger);

            // The observation has already been closed at this point, even when there is no current
            // suggestion to cancel.
            var suggestion = _shadowMenu?.GetCurrentSuggestion();
            if (suggestion == null) return;
            Log.Info($"Cancelled suggestion: {suggestion.Name}");
            SolidWorksAdapter.OnCancelSuggestion?.Invoke(suggestion.Id);
            _shadowMenu?.ClearSuggestions();
        }

        private void OnShadowMenuAccept(InteractionSource src)
        {
            var suggestion = _shadowMenu?.GetCurrentSuggestion();
            // With no current suggestion nothing is emitted and _shown is left as it is.
            if (suggestion == null) return;
            if (_shown != null)
            {
                // Example: a suggestion shown 4.2 s before a Tab accept emits SHADOW_APPLIED with
                // trigger SHORTCUT_COMMIT and duration 4.2.
                EmitShadowEvent("SHADOW_APPLIED", src == InteractionSource.Shortcut ? "SHORTCUT_COMMIT" : "PANEL_COMMIT");
                // Cleared right after the applied event so the later SetSuggestions or dismissal
                // path cannot emit a second event for the same suggestion.
                _shown = null;
            }
            Log.Info($"Accepted suggestion: {suggestion.Name}");
            SolidWorksAdapter.OnAcceptSuggestion?.Invoke(suggestion.Id);
            _shadowMenu?.ClearSuggestions();
        }

        private void OnShadowMenuCancel(InteractionSource src) => RejectCurrentSuggestion(src == InteractionSource.Shortcut ? "SHORTCUT_REJECT" : "PANEL_REJECT");
        private void OnShadowMenuPrev(InteractionSource src)
        {
            Log.Info("Previous suggestion");
            // Going back = didn't like current → dismissal; then the shown one → new open
            bool fromShortcut = src == InteractionSource.Shortcut;
            // The close event for the old suggestion is emitted before the open event for the new
            // one. Each navigation therefore produces one dismissal followed by one observation.
            OnShadowDismissed(fromShortcut ? "SHORTCUT_BACK_CLOSE" : "PANEL_BACK_CLOSE");
            NotifyShadowChanged(fromShortcut ? "SHORTCUT_BACK_OPEN" : "PANEL_BACK_OPEN");
        }

        private void OnShadowMenuNext(InteractionSource src)
        {
            Log.Info("Next suggestion");
            bool fromShortcut = src == InteractionSource.Shortcut;
            OnShadowDismissed(fromShortcut ? "SHORTCUT_NEXT_CLOSE" : "PANEL_NEXT_CLOSE");
            NotifyShadowChanged(fromShortcut ? "SHORTCUT_NEXT_OPEN" : "PANEL_NEXT_OPEN");
        }

        /// <summary>
        /// Reads whatever the menu now reports as current, asks the adapter to show its shadow and
        /// starts a new observation for it.
        /// </summary>
        private void NotifyShadowChanged(string openTrigger)
        {
            var suggestion = _shadowMenu?.GetCurrentSuggestion();
            // Called even when nothing is current; the adapter then receives a null id.
            SolidWorksAdapter.ShowShadowForSuggestion(suggestion?.Id);
            if (suggestion != null) OnShadowShown(suggestion, openTrigger);
        }

        private void OnShadowMenuClose(InteractionSource src)
        {
            Log.Info("Shadow menu closed");
            // Closing the panel clears the active flag and is otherwise treated the same as a
            // reject, with the same triggers.
            _isPanelActive = false;
            RejectCurrentSuggestion(src == InteractionSource.Shortcut ? "SHORTCUT_REJECT" : "PANEL_REJECT");
        }

        /// <summary>
        /// The sketch under edit changed.
        /// Refresh the Status pill immediately.
        /// </summary>
        private void OnSketchModified(string sketchToken)
        {
            // The token is stored before the refresh, so ShowDof uses the latest sketch even if
            // the refresh throws.
            _currentSketchToken = sketchToken;
            RefreshConstraintStatus(sketchToken);
        }

        /// <summary>
        /// Sketch opened for editing. Read its initial constraint status right away.
        /// </summary>
        private void OnSketchActivated(string sketchToken)
        {
            _currentSketchToken = sketchToken;
            RefreshConstraintStatus(sketchToken);
        }

        /// <summary>
        /// Sketch edit closed. Dismiss any DOF highlight and reset the Status pill.
        /// </summary>
        private void OnSketchDeactivated(string sketchToken)
        {
            _currentSketchToken = null;
            // A DOF highlight still on when the sketch closes is dismissed with trigger
            // UNLOADING_SKETCH, so its duration is still reported.
            if (_dofActiveSince != null) DismissDof("UNLOADING_SKETCH");
            _uiDispatcher?.Invoke(() =>
            {
                // Resets the pill to the state of a fully constrained sketch, with nothing
                // under-constrained.
                _shadowMenu?.SetConstraintStatus(fullyConstrained: true, underconstrainedCount: 0);
            });
        }

        /// <summary>
        /// Query under-constrained points via the SolidWorks API and update the Status pill.
        /// Failures are logged and leave the pill unchanged.
        /// </summary>
        private void RefreshConstraintStatus(string sketchToken)
        {
            int count = 0;
            try
            {
                // Runs on the calling thread; only the pill update is marshalled to the UI thread,
                // and Invoke waits for it.
                var pts = SwFromDof.ReadUnderconstrainedPoints(sketchToken);
                count = pts.Count;
                _uiDispatcher?.Invoke(() =>
                {
                    // Example: 3 under-constrained points give fullyConstrained false with count
                    // 3; 0 points give fullyConstrained true with count 0.
                    _shadowMenu?.SetConstraintStatus(fullyConstrained: count == 0, underconstrainedCount: count);
                });
            }
            catch (Exception ex)
            {
                Log.Warn($"RefreshConstraintStatus failed: {ex.Message}");
            }
        }

        private void OnShadowMenuDof(InteractionSource src)
        {
            // Second press dismisses
            string trigger = src == InteractionSource.Shortcut ? "SHORTCUT_DOF" : "PANEL_DOF";
            // This acts as a toggle: a press while the highlight is on dismisses it, and any other
            // press shows it.
            if (_dofActiveSince != null)
            {
                DismissDof(trigger);
                return;
            }
            ShowDof(trigger);
        }

        /// <summary>
        /// Queries the under-constrained points of the active sketch and shows the
        /// DOF highlight for them. If the query fails, the highlight stays off.
        /// </summary>
        private void ShowDof(string trigger)
        {
            var token = _currentSketchToken;
            // Without a sketch under edit there is nothing to query, so the highlight stays off
            // and no event is sent.
            if (token == null)
            {
                Log.Info("ShowDof: no active sketch");
                return;
            }

            List<Point> points;
            GeometryGroup geometry;
            try
            {
                points = SwFromDof.ReadUnderconstrainedPoints(token);
            }
            catch (Exception ex)
            {
                Log.Warn($"ShowDof: query failed: {ex.Message}");
                // On failure _dofActiveSince stays null, so the next press tries to show the
                // highlight again instead of dismissing it.
                return;
            }

            // The start time is recorded before the geometry is built, and DismissDof measures the
            // duration from it.
            _dofActiveSince = DateTime.UtcNow;
            // The sketch context for the token and the queried points are turned into highlight
            // geometry, which the adapter receives through OnDofChanged.
            geometry = Calculator.CalculateDofGeometry(SketchContextRegistry.Get(token), points);
            SolidWorksAdapter.OnDofChanged?.Invoke(geometry);
            // The open event carries a null duration; only DOF_DISMISSED reports how long the
            // highlight was on.
            TelemetryBridge.SendEvent("DOF_OBSERVED", new Dictionary<string, object>
            {
                { "trigger", trigger },
                { "selected_suggestion", _shown?.Suggestion?.Name },
                { "duration", null }
            },
            suggestionId: SolidWorksAdapter.CurrentSuggestionId,
            cadId: SolidWorksAdapter.CurrentCadId);
        }

        private void DismissDof(string trigger)
        {
            if (_dofActiveSince == null) return;
            // Example: a highlight shown at 10:00:00.0 and dismissed at 10:00:02.5 reports a
            // duration of 2.5 seconds.
            var dwell = (DateTime.UtcNow - _dofActiveSince.Value).TotalSeconds;
            _dofActiveSince = null;
            // Passing null to the adapter turns the highlight off.
            SolidWorksAdapter.OnDofChanged?.Invoke(null);

            TelemetryBridge.SendEvent("DOF_DISMISSED", new Dictionary<string, object>
            {
                { "trigger", trigger },
                { "selected_suggestion", _shown?.Suggestion?.Name },
                { "duration", dwell }
            },
            suggestionId: SolidWorksAdapter.CurrentSuggestionId,
            cadId: SolidWorksAdapter.CurrentCadId);
        }

        private void OnShadowShown(SuggestionReference suggestion, string openTrigger)
        {
            // _shown is set before emitting, so the observed event already carries this
            // suggestion's name and id.
            _shown = (suggestion, DateTime.UtcNow);
            EmitShadowEvent("SHADOW_OBSERVED", openTrigger);
        }

        private void OnShadowDismissed(string trigger)
        {
            // Guards the exactly-once rule: a second dismissal of the same suggestion, or one with
            // nothing shown, emits nothing.
            if (_shown == null) return;
            // The event is emitted before _shown is cleared, so it can still compute the duration
            // and read the suggestion.
            EmitShadowEvent("SHADOW_DISMISSED", trigger);
            _shown = null;
        }

        private void EmitShadowEvent(string eventType, string trigger)
        {
            // The duration is null for an open event or when nothing is shown; otherwise it is the
            // seconds since ShownAt.
            double? dwell = eventType == "SHADOW_OBSERVED" || !_shown.HasValue
                ? null
                : (DateTime.UtcNow - _shown.Value.ShownAt).TotalSeconds;

            TelemetryBridge.SendEvent(eventType, new Dictionary<string, object>
            {
                { "trigger", trigger },
                { "selected_suggestion", _shown?.Suggestion?.Name ?? string.Empty },
                { "duration", dwell }
            },
            suggestionId: SolidWorksAdapter.CurrentSuggestionId,
            cadId: SolidWorksAdapter.CurrentCadId);

            // Report the interaction for the shown suggestion
            string suggestionId = _shown?.Suggestion?.Id;

            // The interaction callback fires only for an observed suggestion with a non-null id;
            // the telemetry event is sent in either case.
            if (suggestionId != null)
            {
                SolidWorksAdapter.OnInteraction?.Invoke(suggestionId, trigger);
            }
        }

        #region UI Event Handlers

        private void OnShadowMenuBug(object sender, EventArgs e)
        {
            Log.Info("Bug report clicked");
            ShowFeedbackDialog();
        }

        private void ShowFeedbackDialog()
        {
            // ShowDialog is modal. It runs a nested message loop, so the dialog's Submit and Close
            // handlers run while this Invoke has not yet returned.
            _uiDispatcher?.Invoke(() =>
            {
                // The dialog is pre-filled with the e-mail address already known to telemetry.
                var dialog = new FeedbackDialog(TelemetryBridge.UserEmail);
                dialog.SubmitClicked += OnFeedbackSubmit;
                dialog.CloseClicked += OnFeedbackClose;
                dialog.ShowDialog();
            });
        }

        private void OnFeedbackSubmit(object sender, string feedback)
        {
            var dialog = sender as FeedbackDialog;
            var email = dialog?.EmailText;
            // Only a non-blank address replaces the stored e-mail; an empty field keeps the
            // previous one.
            if (!string.IsNullOrWhiteSpace(email))
            {
                TelemetryBridge.SetUserEmail(email);
            }

            Log.Info($"Feedback submitted: {feedback}");
            TelemetryBridge.SendBugReport(feedback);
            
            dialog?.SetStatus("Thank you for your feedback!", isError: false);
            
            // Queued at Background priority, so the thank-you text can render first. The delegate
            // then holds the UI thread for 1.5 s before closing the dialog.
            _uiDispatcher?.BeginInvoke(new Action(() =>
            {
                // Let the thank-you message show briefly before closing
                Thread.Sleep(1500);
                dialog?.Close();
            }), DispatcherPriority.Background);
        }

        private void OnFeedbackClose(object sender, EventArgs e)
        {
            Log.Info("Feedback dialog closed");
        }

        /// <summary>
        /// Show email capture dialog on the UI thread.
        /// </summary>
        public void ShowEmailDialog()
        {
            // BeginInvoke lets the caller continue while the modal dialog is open on the UI
            // thread.
            _uiDispatcher?.BeginInvoke(new Action(() =>
            {
                var dialog = new EmailDialog();
                dialog.SubmitClicked += OnEmailSubmit;
                dialog.CloseClicked += OnEmailClose;
                dialog.DontAskAgainClicked += OnEmailDontAskAgain;
                dialog.ShowDialog();
            }));
        }

        private void OnEmailSubmit(object sender, string email)
        {
            Log.Info("User email submitted");
            TelemetryBridge.SetUserEmail(email);
            (sender as EmailDialog)?.Close();
        }

        private void OnEmailClose(object sender, EventArgs e)
        {
            Log.Info("Email dialog dismissed");
        }

        private void OnEmailDontAskAgain(object sender, EventArgs e)
        {
            Log.Info("Email prompt dismissed permanently (Don't ask again)");
            // Dismissal is handed to telemetry here; the dialog itself is not closed by this
            // handler.
            TelemetryBridge.DismissEmailPrompt();
        }
        #endregion

        #region Keyboard Event Handlers

        /// <summary>
        /// BeginInvoke queues the shortcut without blocking the hook thread, and shortcuts run on
        /// the UI thread in the order they were pressed.
        /// </summary>
        private void OnKeyPressed(object sender, Shortcut shortcut)
        {
            // Called from the keyboard hook thread, marshal to UI thread
            _uiDispatcher?.BeginInvoke(new Action(() =>
            {
                HandleShortcut(shortcut);
            }));
        }

        private void HandleShortcut(Shortcut shortcut)
        {
            Log.Info($"Shortcut pressed: {shortcut}");

            // Shortcuts are ignored while the panel is missing or hidden.
            if (_shadowMenu == null || !_shadowMenu.IsVisible)
                return;

            var source = InteractionSource.Shortcut;
            switch (shortcut)
            {
                case Shortcut.Accept:
                    OnShadowMenuAccept(source);
                    break;
                case Shortcut.Cancel:
                    OnShadowMenuCancel(source);
                    break;
                case Shortcut.Prev:
                    // Prev and Next move the selection first. Telemetry for the move is sent only
                    // when the navigation call returns true.
                    if (_shadowMenu.NavigatePrev()) OnShadowMenuPrev(source);
                    break;
                case Shortcut.Next:
                    if (_shadowMenu.NavigateNext()) OnShadowMenuNext(source);
                    break;
                case Shortcut.Dof:
                    OnShadowMenuDof(source);
                    break;
            }
        }

        #endregion

        #region UI Event Wiring

        /// <summary>
        /// Must run on the UI thread after _shadowMenu is created; the constructor calls it before
        /// the first Show.
        /// </summary>
        private void RegisterUIEvents()
        {
            if (_shadowMenu == null) return;

            _shadowMenu.AcceptClicked += OnShadowMenuAccept;
            _shadowMenu.CancelClicked += OnShadowMenuCancel;
            _shadowMenu.PrevClicked += OnShadowMenuPrev;
            _shadowMenu.NextClicked += OnShadowMenuNext;
            _shadowMenu.CloseClicked += OnShadowMenuClose;
            _shadowMenu.DofClicked += OnShadowMenuDof;
            _shadowMenu.BugClicked += OnShadowMenuBug;
        }

        /// <summary>
        /// Mirrors RegisterUIEvents handler for handler, so no panel event keeps a reference to
        /// this instance after Shutdown.
        /// </summary>
        private void UnregisterUIEvents()
        {
            if (_shadowMenu == null) return;
            _shadowMenu.AcceptClicked -= OnShadowMenuAccept;
            _shadowMenu.CancelClicked -= OnShadowMenuCancel;
            _shadowMenu.PrevClicked -= OnShadowMenuPrev;
            _shadowMenu.NextClicked -= OnShadowMenuNext;
            _shadowMenu.CloseClicked -= OnShadowMenuClose;
            _shadowMenu.DofClicked -= OnShadowMenuDof;
            _shadowMenu.BugClicked -= OnShadowMenuBug;
        }
        #endregion
    }
}
