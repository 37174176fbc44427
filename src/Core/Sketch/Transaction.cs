/*
 * Brackets a group of document edits as one undo step. Start opens an undo recording, Commit
 * closes it under a numbered name, and Rollback closes it and then undoes it. Commit and Rollback
 * act only while recording, so whichever runs first takes effect and the other does nothing.
 * Dispose rolls back a transaction that is still open.
 */
using System;
using System.Threading;
using Fennetec.Addin.SW.Conversion;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Core.Sketch
{
    // Wraps StartRecordingUndoObject / FinishRecordingUndoObject2. Rollback finishes the
    // recording and, if anything was recorded, undoes it with EditUndo2, then clears the
    // selection. Rollback is best-effort by nature.
    public class Transaction : IDisposable
    {
        public Transaction(SketchContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        // Begin recording an undo point. Pair with Commit (to finalize) or Rollback (to discard).
        public void Start()
        {
            // Only one recording per instance at a time. After Commit or Rollback, Start may be
            // called again on the same instance.
            if (_recording) throw new InvalidOperationException("Transaction already started");
            _context.Doc.Extension.StartRecordingUndoObject();
            _recording = true;
        }

        // visible: false records the undo entry as hidden; true = own visible entry ("Fennetec <n>").
        public void Commit(bool visible = true)
        {
            if (!_recording) return;
            // Cleared before the call, so a throwing FinishRecordingUndoObject2 still leaves the
            // transaction closed and Dispose will not roll it back.
            _recording = false;
            try { _context.Doc.Extension.FinishRecordingUndoObject2(_undoName, !visible); }
            catch (Exception ex) { Log.Error($"Transaction.Commit: exception during commit: {ex}"); }
        }

        public void Rollback()
        {
            if (!_recording) return;
            _recording = false;
            try
            {
                Log.Info("Transaction.Rollback: FinishRecordingUndoObject2 ->");
                // Passes false for the hidden argument, so the step is an ordinary entry for
                // EditUndo2(1) to undo. The undo runs only when this reports that something was
                // recorded.
                bool recorded = _context.Doc.Extension.FinishRecordingUndoObject2(_undoName, false);
                Log.Info($"Transaction.Rollback: FinishRecordingUndoObject2 <- {recorded}");
                if (recorded)
                {
                    Log.Info($"Transaction.Rollback: EditUndo2 -> [{UndoDiagnostics.Snapshot(_context)}]");
                    using (UndoDiagnostics.WatchForHang("EditUndo2"))
                    {
                        _context.Doc.EditUndo2(1);
                    }
                    Log.Info("Transaction.Rollback: EditUndo2 <-");
                }
                Log.Info("Transaction.Rollback: ClearSelection2 ->");
                _context.Doc.ClearSelection2(true);
                Log.Info("Transaction.Rollback: ClearSelection2 <-");
            }
            catch (Exception ex) { Log.Error($"Transaction.Rollback: exception during rollback: {ex}"); }
        }

        public bool Active() => _recording;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Anything still recording at disposal is discarded, not committed.
            if (_recording) Rollback();
            GC.SuppressFinalize(this);
        }

        private readonly SketchContext _context;
        /// <summary>
        /// Each instance takes the next number from a shared counter, incremented atomically,
        /// giving names such as "Fennetec 1" and "Fennetec 2".
        /// </summary>
        private readonly string _undoName = $"Fennetec {Interlocked.Increment(ref _counter)}";
        private static int _counter;
        private bool _recording;
        private bool _disposed;
    }
}
