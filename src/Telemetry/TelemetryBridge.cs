/*
 * Queues calls to the embedded Python adapter and runs them one at a time on a single background
 * thread. Each public sender wraps its Python call in a delegate and hands it to Forward. Forward
 * drops the call when Python is not running, after Shutdown, or when the bounded queue is full.
 * The worker takes delegates in order, acquires the GIL, imports the adapter module and runs the
 * delegate, logging any that throw and moving on. Shutdown closes the queue and gives the worker a
 * bounded time to drain what is left.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Python.Runtime;

namespace Fennetec.Addin.SW.Telemetry
{
    public static class TelemetryBridge
    {
        /// <summary>
        /// Queue capacity. Once this many calls are waiting, new ones are dropped instead of
        /// blocking the caller.
        /// </summary>
        private const int MaxQueuedForwards = 1024;
        /// <summary>
        /// Bug reports carry at most the last 1 MiB of the newest log file.
        /// </summary>
        private const int MaxLogTailBytes = 1024 * 1024;
        private static readonly BlockingCollection<Action<dynamic>> _queue =
            new BlockingCollection<Action<dynamic>>(MaxQueuedForwards);
        /// <summary>
        /// Static initializers run in textual order, so _queue already exists when this starts the
        /// worker on first use of the class.
        /// </summary>
        private static readonly Thread _worker = StartWorker();
        public static string UserEmail { get; set; } = string.Empty;

        private static Thread StartWorker()
        {
            var worker = new Thread(WorkerLoop)
            {
                Name = "FennetecTelemetry",
                IsBackground = true
            };
            worker.Start();
            return worker;
        }

        private static void WorkerLoop()
        {
            // Blocks until a call is queued. The loop ends only after CompleteAdding and once the
            // queue is empty, so calls already queued still run.
            foreach (var body in _queue.GetConsumingEnumerable())
            {
                // A call taken while the engine is down is discarded, not requeued.
                if (!PythonEngine.IsInitialized) { continue; }

                try
                {
                    using (Py.GIL())
                    {
                        // Imported under the GIL for every call; after the first import Python
                        // hands back the module it already loaded.
                        dynamic adapter = Py.Import("addin.solidworks.python.solidworks_adapter");
                        body(adapter);
                    }
                }
                catch (Exception ex) { Log.Error($"TelemetryBridge: forward failed: {ex.Message}"); }
            }
        }

        public static void Shutdown(int drainMillis = 1000)
        {
            try
            {
                // From here on Forward drops new calls, while the worker finishes the ones already
                // queued.
                _queue.CompleteAdding();
                // Waits at most drainMillis. The worker is a background thread, so if it is still
                // running it does not keep the process alive.
                _worker.Join(drainMillis);
            }
            catch (Exception ex) { Log.Warn($"TelemetryBridge: shutdown failed: {ex.Message}"); }
        }

        public static void SendEvent(
            string eventType,
            Dictionary<string, object> eventDetails = null,
            string suggestionId = null,
            string cadId = null
        ) {
            if (string.IsNullOrEmpty(eventType)) { return; }
            if (IsSuppressedTrigger(eventDetails)) { return; }

            // The dictionary is converted inside the delegate, on the worker and under the GIL. It
            // is therefore read as it stands when the call runs, not when SendEvent returns.
            Forward(adapter => adapter.send_events_telemetry(
                event_type: eventType,
                event_details: ToPyObject(eventDetails),
                suggestion_id: suggestionId,
                cad_id: cadId
            ));
        }

        public static void SendBugReport(string description) {
            // Read on the caller's thread before queuing, so the report holds the log as it was
            // when it was filed. It is null when there is no log file or reading fails.
            string logs = ReadLatestLogTail();
            // Taken once per report, with the log; null when no window can be captured.
            string screenshot = Screenshot.CaptureBase64Png();
            Forward(adapter => adapter.send_bug_report(
                description: description ?? string.Empty,
                logs: logs,
                screenshot: screenshot));
        }

        public static void SetUserEmail(string email) {
            // Stored even when Python is not running. The delegate reads UserEmail at the moment
            // the worker runs it.
            UserEmail = (email ?? string.Empty).Trim();
            Forward(adapter => adapter.set_user_email(UserEmail));
        }

        public static void DismissEmailPrompt() {
            Forward(adapter => adapter.dismiss_email_prompt());
        }

        internal static string ReadLatestLogTail() {
            try
            {
                string path = Log.NewestFilePath();
                if (path == null) { return null; }

                // ReadWrite sharing lets this open the file while the logger still holds it open
                // for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Example: a 3 MiB file skips 2 MiB and returns the last 1 MiB, while a 200
                    // KiB file skips 0 and returns all of it.
                    long skip = Math.Max(0, stream.Length - MaxLogTailBytes);
                    stream.Seek(skip, SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream)) { return reader.ReadToEnd(); }
                }
            }
            catch (Exception ex) { Log.Warn($"ReadLatestLogTail failed: {ex.Message}"); return null; }
        }

        private static bool IsSuppressedTrigger(Dictionary<string, object> eventDetails) {
            if (eventDetails == null) { return false; }
            if (!eventDetails.TryGetValue("trigger", out object value)) { return false; }
            // A trigger that is not a string becomes null here and never suppresses the event.
            string trigger = value as string;
            return trigger == "SHUTTING_DOWN"
                || trigger == "FAILURE"
                || trigger == "UNLOADING_SKETCH";
        }

        private static void Forward(Action<dynamic> body) {
            if (!PythonEngine.IsInitialized) { return; }
            if (_queue.IsAddingCompleted) { return; }
            // TryAdd with no timeout returns false at once when MaxQueuedForwards calls are
            // already waiting; it throws when Shutdown completed adding after the check above,
            // and the call is dropped.
            try { if (!_queue.TryAdd(body)) { Log.Warn("TelemetryBridge: queue full, dropping telemetry event"); } }
            catch (InvalidOperationException) { }
        }

        private static PyObject ToPyObject(Dictionary<string, object> dict) {
            if (dict == null) { return null; }
            var pyDict = new PyDict();
            foreach (var kvp in dict) { pyDict[kvp.Key] = ConvertValue(kvp.Value); }
            return pyDict;
        }

        private static PyObject ConvertValue(object value) {
            if (value == null) { return PyObject.FromManagedObject(null); }
            if (value is Dictionary<string, object> nested) { return ToPyObject(nested); }
            // Strings are left out because they would enumerate as characters. Every other
            // sequence becomes a Python list, with each element converted recursively.
            if (value is IEnumerable enumerable && !(value is string)) {
                var list = new PyList();
                foreach (var item in enumerable) { list.Append(ConvertValue(item)); }
                return list;
            }
            return value.ToPython();
        }
    }
}
