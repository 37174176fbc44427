"""The Python side of the add-in's suggestions, loaded by the C# add-in (Suggestions.cs, AddinCore).

A sketch change (SketchEvents.SketchModified on the C# side) starts a suggestion pass: the sketch
is read through SolidWorksAdapter.SketchIO, design.suggestion_manager proposes relations, each
proposal is tried in a trial CadTransaction to compute its shadow (SolidWorksAdapter.
CalculateShadows) and rolled back, and the list goes to the panel through
SolidWorksAdapter.UpdateSuggestions. Passes run on their own thread; every CAD call of a pass is
queued to the host's main thread (MainThread.QueueStep) and waited for. A newer change stops the
running pass and waits for it (_pending). accept_suggestion applies a shown suggestion for real.

Outside the add-in (no Python.NET host) the module still imports; the CAD calls then do nothing.
"""
import json
import logging
import os
import threading
import time
import uuid
from collections import deque

from design import suggestion_manager

log = logging.getLogger(__name__)

# ---- the C# side ----------------------------------------------------------------------------


def _net(namespace, name):
    """The .NET type namespace.name from the add-in's assemblies, or None outside the host."""
    try:
        import clr  # noqa: F401  (Python.NET)
        module = __import__(namespace, fromlist=[name])
        return getattr(module, name)
    except Exception:
        return None


def _facade():
    return _net("Fennetec.Addin.SW.Python", "SolidWorksAdapter")


def _sketch_events():
    return _net("Fennetec.Addin.SW.Core.Sketch", "SketchEvents") or _net("Fennetec.Addin.SW.Core", "SketchEvents")


def _main_thread_type():
    return _net("Fennetec.Addin.SW.Core", "MainThread") or _net("Fennetec.Addin.SW.Core.Sketch", "MainThread")


class PassStopped(Exception):
    """The running pass was told to stop (a newer change, a cancel or a reset)."""


class SolidWorksSketchIO:
    """Sketch reads and writes through SolidWorksAdapter.SketchIO."""

    def read(self, token):
        facade = _facade()
        return facade.SketchIO.ReadSketch(token) if facade is not None else None

    def new_cache(self):
        cache_type = _net("Fennetec.Addin.SW.Conversion", "EntityCache")
        return cache_type() if cache_type is not None else None

    def add(self, entity, token, cache):
        facade = _facade()
        return facade.SketchIO.AddEntity(entity, token, cache) if facade is not None else None

    def is_overconstrained(self, token):
        facade = _facade()
        return bool(facade.SketchIO.IsOverconstrained(token)) if facade is not None else False

    def sketch_name(self, token):
        facade = _facade()
        return str(facade.SketchIO.GetSketchName(token)) if facade is not None else ""

    def calculate_shadows(self, token, group, pre_apply_sketch, cache):
        facade = _facade()
        if facade is None:
            return None
        return facade.CalculateShadows(token, group, group.id, pre_apply_sketch, cache)

    def publish(self, shown, suggestion_id, cad_id):
        """Hands [(ActionGroup, geometry)] to the panel; an empty list clears it."""
        facade = _facade()
        reference_type = _net("Fennetec.Addin.SW.Python", "SuggestionReference")
        if facade is None or reference_type is None:
            return
        from System.Collections.Generic import List
        references = List[reference_type]()
        for group, geometry in shown:
            reference = reference_type()
            reference.Id = group.id
            reference.Name = group.name
            reference.Geometry = geometry
            references.Add(reference)
        facade.UpdateSuggestions(references, suggestion_id, cad_id)


class SolidWorksTransaction:
    """The sketch transaction (SolidWorksAdapter.CadTransaction) for one sketch token."""

    def __init__(self, token):
        self.token = token

    def start(self, trial):
        facade = _facade()
        return bool(facade.CadTransaction.Start(self.token, trial)) if facade is not None else False

    def active(self):
        facade = _facade()
        return bool(facade.CadTransaction.Active()) if facade is not None else False

    def commit(self):
        facade = _facade()
        return bool(facade.CadTransaction.Commit()) if facade is not None else False

    def abort(self):
        facade = _facade()
        return bool(facade.CadTransaction.Abort()) if facade is not None else False


class SolidWorksSketchState:
    """How far the sketch of one token has changed (SketchEvents.ChangeCount)."""

    def __init__(self, token):
        self.token = token

    def change_count(self):
        events = _sketch_events()
        return int(events.ChangeCount) if events is not None else 0

    def revision(self):
        return str(self.change_count())

    def why_out_of_date(self, changes):
        """Why a pass started at `changes` should stop, or None while it is still current."""
        events = _sketch_events()
        if events is None or changes is None:
            return None
        reason = events.WhyPassOutOfDate(self.token, changes)
        return str(reason) if reason is not None else None


class SolidWorksMainThread:
    """Runs a pass's CAD work on the host's main thread (MainThread.QueueStep) and waits for it."""

    POLL_SECONDS = 0.05

    def run(self, fn, stop=None):
        main_thread = _main_thread_type()
        if main_thread is None:
            return fn()
        done = threading.Event()
        outcome = {}

        def step():
            try:
                if stop is not None and stop.is_set():
                    outcome["stopped"] = True
                    return
                outcome["value"] = fn()
            except Exception as ex:  # handed back to the waiting pass
                outcome["error"] = ex
            finally:
                done.set()

        from System import Action
        main_thread.QueueStep(Action(step))
        while not done.wait(self.POLL_SECONDS):
            if stop is not None and stop.is_set():
                raise PassStopped()
        if "error" in outcome:
            raise outcome["error"]
        if outcome.get("stopped"):
            raise PassStopped()
        return outcome.get("value")


# ---- suggestions ----------------------------------------------------------------------------


class SuggestionManager:
    """Suggestions for one sketch: computes and previews them, and applies the accepted one."""

    def __init__(self, engine, sketch_io, transaction, sketch_state, main_thread):
        self.engine = engine
        self.sketch_io = sketch_io
        self.transaction = transaction
        self.sketch_state = sketch_state
        self.main_thread = main_thread
        self.token = transaction.token
        # The sketch revision the latest pass claimed; None when no pass holds a claim.
        self._last_revision = None
        # The suggestions on show, by id.
        self._groups = {}
        self._selection = []

    def on_sketch_modified(self, token, force=False):
        """Runs one pass on the calling thread (which must be the main thread); unless force, only
        when the revision moved since the last claim. Returns the number of suggestions shown."""
        revision = self.sketch_state.revision()
        if not force and revision == self._last_revision:
            return None
        self._last_revision = revision
        try:
            return self.run_pass(token, threading.Event(), cad_id=uuid.uuid4().hex,
                                 changes=self.sketch_state.change_count(), call=lambda fn: fn())
        except PassStopped:
            self._last_revision = None
            return None

    def run_pass(self, token, stop, cad_id=None, changes=None, call=None):
        call = call or (lambda fn: self.main_thread.run(fn, stop))
        sketch = call(lambda: self.sketch_io.read(token))
        if sketch is None:
            return None
        groups = self.engine.compute_suggestions(sketch, self._selection)
        shown = []
        for group in groups:
            self._check(stop, changes)
            geometry = call(lambda g=group: self._preview(token, g, sketch))
            shown.append((group, geometry))
        self._check(stop, changes)
        self._groups = {g.id: g for g, _ in shown}
        call(lambda: self.sketch_io.publish(shown, uuid.uuid4().hex, cad_id))
        log.info("suggestion pass for %s: %d suggestions", token, len(shown))
        return len(shown)

    def _check(self, stop, changes):
        if stop.is_set():
            raise PassStopped()
        why = self.sketch_state.why_out_of_date(changes)
        if why:
            log.info("suggestion pass stopped: %s", why)
            raise PassStopped()

    def _preview(self, token, group, sketch):
        """Applies the group in a trial transaction, takes its shadow and rolls it back."""
        if not self.transaction.start(True):
            return None
        try:
            cache = self.sketch_io.new_cache()
            self.engine.apply_group(group, lambda e: self.sketch_io.add(e, token, cache))
            return self.sketch_io.calculate_shadows(token, group, sketch, cache)
        finally:
            self.transaction.abort()

    def accept(self, group_id):
        group = self._groups.get(group_id)
        if group is None:
            return "The suggestion is no longer available"
        if self.transaction.active():
            self.transaction.abort()
        if not self.transaction.start(False):
            return f"Could not apply {group.name}"
        cache = self.sketch_io.new_cache()
        applied = self.engine.apply_group(group, lambda e: self.sketch_io.add(e, self.token, cache))
        if not applied or self.sketch_io.is_overconstrained(self.token):
            self.transaction.abort()
            return f"Could not apply {group.name}"
        self.transaction.commit()
        self._groups.clear()
        return f"Applied: {group.name}"

    def cancel(self, group_id):
        """Rolls back a transaction still open for the suggestion; False when none was open."""
        self._groups.pop(group_id, None)
        if self.transaction.active():
            return self.transaction.abort()
        return False


class SuggestionPass:
    """One run of the suggestions for a sketch token; stop asks it to end early."""

    def __init__(self, token, manager, cad_id=None, changes=0):
        self.token = token
        self.manager = manager
        self.cad_id = cad_id
        self.changes = changes
        self.stop = threading.Event()
        self.done = threading.Event()

    def run(self, inline=False):
        try:
            call = (lambda fn: fn()) if inline else None
            return self.manager.run_pass(self.token, self.stop, self.cad_id, self.changes, call)
        except PassStopped:
            return None
        finally:
            self.done.set()


class AdapterRuntime:
    """The running state: the manager of the sketch being edited, the running pass and the changes
    waiting for it to end."""

    def __init__(self):
        self._lock = threading.RLock()
        self._manager = None
        self._pass = None
        self._pending = []
        # Passes run on their own thread; False runs them inline on the caller.
        self._async_passes = True
        self._selection = []

    def activate(self, token):
        """Binds a manager to the token (keeping one already bound to it) and returns self."""
        with self._lock:
            if self._manager is None or self._manager.token != token:
                self._manager = SuggestionManager(suggestion_manager, SolidWorksSketchIO(),
                                                  SolidWorksTransaction(token),
                                                  SolidWorksSketchState(token), SolidWorksMainThread())
                self._manager._selection = list(self._selection)
        return self

    def on_sketch_modified(self, token):
        self.activate(token)
        self._handle_sketch_changed(token)

    def on_sketch_deactivated(self, token):
        with self._lock:
            self.cancel_pass("the sketch was closed")
            if self._manager is not None and self._manager.token == token:
                self._manager = None

    def _handle_sketch_changed(self, token):
        with self._lock:
            if self._manager is None:
                return
            if self._pass is not None:
                # A newer change: stop the running pass and run again once it has ended.
                self._pass.stop.set()
                if token not in self._pending:
                    self._pending.append(token)
                return
            manager = self._manager
            running = SuggestionPass(token=token, manager=manager, cad_id=uuid.uuid4().hex,
                                     changes=manager.sketch_state.change_count())
            manager._last_revision = manager.sketch_state.revision()
            self._pass = running
            asynchronous = self._async_passes
        if asynchronous:
            threading.Thread(target=self._run, args=(running, False), name="suggestion-pass",
                             daemon=True).start()
        else:
            self._run(running, True)

    def _run(self, running, inline):
        try:
            running.run(inline=inline)
        except Exception:
            log.exception("suggestion pass failed")
            with self._lock:
                if running.manager is not None:
                    running.manager._last_revision = None
        finally:
            self._pass_finished(running)

    def _pass_finished(self, running):
        with self._lock:
            if self._pass is not running:
                return
            self._pass = None
            if running.stop.is_set() and running.manager is not None:
                running.manager._last_revision = None
            following = self._pending.pop(0) if self._pending else None
        if following is not None:
            self._handle_sketch_changed(following)

    def cancel_pass(self, reason):
        with self._lock:
            self._pending.clear()
            if self._pass is not None:
                log.info("suggestion pass cancelled: %s", reason)
                self._pass.stop.set()

    def reset_after_abandoned(self):
        """After a lost CAD call: drop the pass, the waiting changes and the claimed revision."""
        with self._lock:
            if self._pass is not None:
                self._pass.stop.set()
            self._pass = None
            self._pending.clear()
            if self._manager is not None:
                self._manager._last_revision = None
            self._async_passes = True

    def accept_suggestion(self, group_id):
        self.cancel_pass("a suggestion was accepted")
        manager = self._manager
        return manager.accept(group_id) if manager is not None else None

    def cancel_suggestion(self, group_id):
        manager = self._manager
        return bool(manager.cancel(group_id)) if manager is not None else False

    def update_selections(self, ids):
        with self._lock:
            self._selection = list(ids)
            if self._manager is not None:
                self._manager._selection = list(ids)


_runtime = AdapterRuntime()
_subscriptions = []

# ---- entry points called by the C# add-in ---------------------------------------------------


def initialize():
    """Hooks the sketch events (Suggestions.Initialize)."""
    events = _sketch_events()
    if events is None or _subscriptions:
        return
    handlers = (("SketchModified", lambda token: _runtime.on_sketch_modified(str(token))),
                ("SketchDeactivated", lambda token: _runtime.on_sketch_deactivated(str(token))))
    for name, handler in handlers:
        event = getattr(events, name)
        event += handler
        _subscriptions.append((name, handler))
    log.info("solidworks_adapter initialized")


def shutdown():
    events = _sketch_events()
    while _subscriptions:
        name, handler = _subscriptions.pop()
        if events is not None:
            event = getattr(events, name)
            event -= handler
    running = _runtime._pass
    _runtime.cancel_pass("the add-in is shutting down")
    if running is not None:
        running.done.wait(5.0)  # a stopped pass ends at its next step; none outlives the add-in
    _save_preferences()


def cancel_pass(reason):
    _runtime.cancel_pass(reason)


def reset_after_abandoned():
    _runtime.reset_after_abandoned()


def accept_suggestion(group_id):
    """Applies the suggestion; returns the status line to show."""
    message = _runtime.accept_suggestion(str(group_id))
    _record("SUGGESTION_ACCEPTED", {"suggestion": str(group_id), "result": message})
    return message


def cancel_suggestion(group_id):
    cancelled = _runtime.cancel_suggestion(str(group_id))
    _record("SUGGESTION_REJECTED", {"suggestion": str(group_id)})
    return cancelled


def update_selections(ids):
    _runtime.update_selections([str(i) for i in ids])


def record_interaction(group_id, trigger):
    _record("SUGGESTION_INTERACTION", {"suggestion": str(group_id), "trigger": str(trigger)})


# ---- telemetry and preferences (kept on this machine) ---------------------------------------

# The most recent events, for bug reports; nothing is sent anywhere.
_events = deque(maxlen=500)
_preferences = None
_user_id = None


def _preferences_path():
    folder = os.environ.get("FENNETEC_PREFS_DIR") or os.path.join(os.path.expanduser("~"), ".fennetec_addin")
    return os.path.join(folder, "preferences.json")


def _load_preferences():
    global _preferences
    if _preferences is None:
        try:
            with open(_preferences_path(), encoding="utf-8") as f:
                _preferences = json.load(f)
        except (OSError, ValueError):
            _preferences = {}
    return _preferences


def _save_preferences():
    if _preferences is None:
        return
    try:
        path = _preferences_path()
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "w", encoding="utf-8") as f:
            json.dump(_preferences, f)
    except OSError as ex:
        log.warning("could not save preferences: %s", ex)


def _plain(value):
    """A .NET dictionary / list / value as plain Python."""
    if value is None or isinstance(value, (str, int, float, bool)):
        return value
    if isinstance(value, dict):
        return {str(k): _plain(v) for k, v in value.items()}
    if hasattr(value, "Keys"):
        return {str(k): _plain(value[k]) for k in value.Keys}
    if isinstance(value, (list, tuple)):
        return [_plain(v) for v in value]
    return str(value)


def _record(event_type, details=None, suggestion_id=None, cad_id=None):
    event = {"time": time.time(), "event_type": event_type, "user_id": _user_id,
             "details": _plain(details), "suggestion_id": suggestion_id, "cad_id": cad_id}
    _events.append(event)
    log.debug("telemetry %s", event_type)


def send_events_telemetry(event_type, event_details=None, suggestion_id=None, cad_id=None):
    _record(str(event_type), event_details,
            str(suggestion_id) if suggestion_id is not None else None,
            str(cad_id) if cad_id is not None else None)


def send_bug_report(description, logs=None, screenshot=None):
    """Writes the report, the log tail, the screenshot (base64 PNG, None when there is none) and
    the recent events to a file next to the preferences."""
    report = {"time": time.time(), "user_id": _user_id, "email": get_user_email(),
              "description": str(description), "logs": str(logs) if logs is not None else None,
              "screenshot": str(screenshot) if screenshot is not None else None,
              "events": list(_events)}
    try:
        folder = os.path.join(os.path.dirname(_preferences_path()), "bug_reports")
        os.makedirs(folder, exist_ok=True)
        path = os.path.join(folder, f"report-{time.strftime('%Y%m%d-%H%M%S')}.json")
        with open(path, "w", encoding="utf-8") as f:
            json.dump(report, f, indent=1)
        log.info("bug report saved to %s", path)
        return path
    except OSError as ex:
        log.warning("could not save the bug report: %s", ex)
        return None


def set_user_id(user_id):
    global _user_id
    _user_id = str(user_id) if user_id is not None else None


def get_user_email():
    return _load_preferences().get("email") or ""


def set_user_email(email):
    _load_preferences()["email"] = str(email or "").strip()
    _save_preferences()


def dismiss_email_prompt():
    _load_preferences()["email_prompt_dismissed"] = True
    _save_preferences()


def should_prompt_for_email():
    prefs = _load_preferences()
    return not prefs.get("email") and not prefs.get("email_prompt_dismissed", False)
