"""The add-in's updater, called by UpdaterManager.cs. Updates are staged on this machine by the
installer (nothing is downloaded here): when a staged update is present, the C# callback is told
so the panel can ask for a restart. The staging folder is $FENNETEC_UPDATE_DIR, by default the
folder "updates" beside the preferences, and an update counts as staged when it holds a file named
"staged"."""
import logging
import os
import threading

from .solidworks_adapter import _preferences_path

log = logging.getLogger(__name__)


class SolidWorksUpdater:
    POLL_SECONDS = 60.0
    _callback = None
    _stop = None
    _thread = None

    @classmethod
    def _staged(cls):
        folder = (os.environ.get("FENNETEC_UPDATE_DIR")
                  or os.path.join(os.path.dirname(_preferences_path()), "updates"))
        return os.path.isfile(os.path.join(folder, "staged"))

    @classmethod
    def _watch(cls, stop):
        while not stop.is_set():
            if cls._staged():
                log.info("an update is staged")
                try:
                    cls._callback()
                except Exception:
                    log.exception("update callback failed")
                return
            stop.wait(cls.POLL_SECONDS)

    @classmethod
    def initialize(cls, on_staged):
        """Starts watching for a staged update; on_staged() is called once when one appears."""
        cls.shutdown()
        cls._callback = on_staged
        cls._stop = threading.Event()
        cls._thread = threading.Thread(target=cls._watch, args=(cls._stop,), name="updater", daemon=True)
        cls._thread.start()
        return True

    @classmethod
    def shutdown(cls):
        if cls._stop is not None:
            cls._stop.set()
        cls._stop = None
        cls._thread = None
        cls._callback = None
