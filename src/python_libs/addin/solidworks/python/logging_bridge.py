"""Sends Python's logging to the add-in's log (the C# Fennetec.Addin.SW.Log), so Python messages
land in the same file as the C# ones. Outside the add-in, records go to stderr."""
import logging


class AddinLogHandler(logging.Handler):
    def __init__(self, sink):
        super().__init__()
        self._sink = sink

    def emit(self, record):
        try:
            message = f"[py {record.name}] {self.format(record)}"
            if record.levelno >= logging.ERROR:
                self._sink.Error(message)
            elif record.levelno >= logging.WARNING:
                self._sink.Warn(message)
            elif record.levelno >= logging.INFO:
                self._sink.Info(message)
            else:
                self._sink.Debug(message)
        except Exception:
            self.handleError(record)


def _addin_log():
    try:
        import clr  # noqa: F401  (Python.NET)
        from Fennetec.Addin.SW import Log
        return Log
    except Exception:
        return None


def configure_solidworks_logging(level=logging.DEBUG):
    """Installs the bridge on the root logger once; returns True when the add-in log is reached."""
    root = logging.getLogger()
    root.setLevel(level)
    if any(isinstance(h, AddinLogHandler) for h in root.handlers):
        return True
    sink = _addin_log()
    if sink is None:
        if not root.handlers:
            root.addHandler(logging.StreamHandler())
        return False
    root.addHandler(AddinLogHandler(sink))
    return True
