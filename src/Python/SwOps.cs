/*
 * Exposes sketch operations to Python scripts. Each one first resolves a sketch token through
 * SketchContextRegistry, then reads geometry, adds entities, checks constraint status or computes
 * preview geometry. The transaction calls share two fields. TxStart opens a suppression scope and
 * a transaction together, and TxCommit, TxAbort or TxReleaseAbandoned later clear both and turn
 * modified-event suppression back off. Only one transaction can be open per instance at a time.
 * ReadSketch rethrows failures, while the other operations log them and return a fallback such as
 * null, false or an empty string.
 */
using System;
using System.Collections.Generic;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Core.Sketch;
using Fennetec.Addin.SW.Interop;
using Fennetec.Addin.SW.Shadow;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Python
{
    public class SwOps : ISwOps
    {
        /// <summary>
        /// Non-null from a successful TxStart until commit, abort or release, and while it is set a
        /// second TxStart is refused.
        /// </summary>
        private Transaction _transaction;
        /// <summary>
        /// Created before the transaction and released only after it ends, so suppression covers
        /// the whole edit.
        /// </summary>
        private SuppressionScope _suppression;

        public object ReadSketch(string sketchToken)
        {
            // Unlike the other sketch calls, a failure here reaches the caller as an
            // InvalidOperationException; only a missing context comes back as a plain null.
            return Attempt.OrThrow<object>("SketchIO.ReadSketch", () =>
            {
                SketchContext context = SketchContextRegistry.Get(sketchToken);
                if (context == null)
                {
                    Log.Warn("SketchIO.ReadSketch: SketchContext not found for " + sketchToken);
                    return null;
                }

                // Each read gets a fresh cache, so nothing is shared with the caller-owned cache
                // that AddEntity uses.
                EntityCache cache = new EntityCache();
                return SwFrom.Read(context.Sketch, context, cache);
            });
        }

        public object AddEntity(dynamic entity, string sketchToken, EntityCache cache)
        {
            return Attempt.OrLog<object>("SketchIO.AddEntity", null, () =>
            {
                if (entity == null || string.IsNullOrEmpty(sketchToken))
                {
                    return null;
                }

                SketchContext context = SketchContextRegistry.Get(sketchToken);
                if (context == null)
                {
                    Log.Warn("SketchIO.AddEntity: SketchContext not found for " + sketchToken);
                    return null;
                }

                // An empty cache is first filled from the current sketch so SwTo.Add sees the
                // existing entities; a caller that reuses one cache across several adds pays for
                // this read only once.
                if (cache.Count == 0 && context.Sketch != null)
                {
                    SwFrom.Read(context.Sketch, context, cache);
                }

                return SwTo.Add(entity, context, cache);
            });
        }

        public bool IsOverconstrained(string sketchToken)
        {
            return Attempt.OrLog<bool>("SketchIO.IsOverconstrained", false, () =>
            {
                ISketch sketch = SketchContextRegistry.Get(sketchToken)?.Sketch;
                if (sketch == null)
                {
                    return false;
                }

                // Only these three statuses count as overconstrained; any other status, a missing
                // sketch and any exception all yield false.
                swConstrainedStatus_e status = (swConstrainedStatus_e)sketch.GetConstrainedStatus();
                bool overconstrained = status == swConstrainedStatus_e.swOverConstrained
                    || status == swConstrainedStatus_e.swNoSolution
                    || status == swConstrainedStatus_e.swInvalidSolution;
                if (overconstrained)
                {
                    Log.Info(string.Format("SketchIO.IsOverconstrained: {0}", status));
                }
                return overconstrained;
            });
        }

        public string GetSketchName(string sketchToken)
        {
            try
            {
                // A missing context, or a sketch that is not also a Feature, gives an empty string
                // rather than null.
                return (SketchContextRegistry.Get(sketchToken)?.Sketch as Feature)?.Name ?? string.Empty;
            }
            catch (Exception ex)
            {
                Log.Warn("SketchIO.GetSketchName failed: " + ex.Message);
                return string.Empty;
            }
        }

        public bool TxStart(string sketchToken, bool trial)
        {
            // Nesting is rejected, so the caller must commit, abort or release the open
            // transaction first.
            if (_transaction != null)
            {
                Log.Warn("CadTransaction.Start: Transaction currently open.");
                return false;
            }

            try
            {
                SketchContext context = SketchContextRegistry.Get(sketchToken);
                if (context == null)
                {
                    Log.Warn("CadTransaction.Start: SketchContext not found for " + sketchToken);
                    return false;
                }
                if (context.Sketch == null)
                {
                    Log.Warn("CadTransaction.Start: No active sketch");
                    return false;
                }

                // The trial flag is stored on the shared context before the scope and transaction
                // are built from it.
                context.Trial = trial;
                // Steps run in order: suppress, start the transaction, then mute modified events;
                // the catch below undoes all three whichever step threw.
                _suppression = new SuppressionScope(context);
                _suppression.Suppress();
                _transaction = new Transaction(context);
                _transaction.Start();
                SketchEvents.SetSuppressModified(true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("CadTransaction.Start failed: " + ex.Message);
                // _transaction is non-null here only if Start itself threw, so a transaction is
                // disposed only when one was actually created.
                _transaction?.Dispose();
                ReleaseSuppression();
                Cleanup();
                return false;
            }
        }

        public bool TxActive()
        {
            return _transaction != null && _transaction.Active();
        }

        public bool TxCommit()
        {
            if (_transaction == null || !_transaction.Active())
            {
                return false;
            }

            // The field is cleared before Commit runs, so even a throwing commit leaves no open
            // transaction and a new TxStart can follow.
            Transaction transaction = _transaction;
            _transaction = null;
            try
            {
                transaction.Commit(true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("CadTransaction.Commit failed: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs after success and failure alike, releasing suppression and re-enabling
                // modified events.
                ReleaseSuppression();
                Cleanup();
            }
        }

        public bool TxAbort()
        {
            if (_transaction == null || !_transaction.Active())
            {
                return false;
            }

            // Uses the same detach-then-act pattern as commit, so a failed rollback still ends the
            // transaction.
            Transaction transaction = _transaction;
            _transaction = null;
            try
            {
                transaction.Rollback();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("CadTransaction.Abort failed: " + ex.Message);
                return false;
            }
            finally
            {
                ReleaseSuppression();
                Cleanup();
            }
        }

        public bool TxReleaseAbandoned()
        {
            // Returns false when nothing is open, which lets RecoverAbandoned skip the Python
            // reset.
            if (_transaction == null && _suppression == null)
            {
                return false;
            }

            Log.Warn("CadTransaction: releasing an abandoned transaction");
            // Drops the transaction reference without committing or rolling it back; only the
            // suppression scope is disposed.
            ReleaseSuppression();
            Cleanup();
            return true;
        }

        public bool RecoverAbandoned()
        {
            if (!TxReleaseAbandoned())
            {
                return false;
            }

            // The Python adapter module is reset under the GIL; if that fails, the failure is
            // logged and recovery still reports true.
            Attempt.OrLog("RecoverAbandoned: resetting the Python adapter", () =>
            {
                using (Py.GIL())
                {
                    dynamic adapter = Py.Import("addin.solidworks.python.solidworks_adapter");
                    adapter.reset_after_abandoned();
                }
            });
            return true;
        }

        private void ReleaseSuppression()
        {
            // The field is cleared before Dispose, so a repeated call does nothing.
            SuppressionScope suppression = _suppression;
            _suppression = null;
            if (suppression == null)
            {
                return;
            }

            suppression.Dispose();
            Log.Info("CadTransaction: suppression released");
        }

        private void Cleanup()
        {
            _transaction = null;
            SketchEvents.SetSuppressModified(false);
        }

        public List<GeometryGroup> CalculateShadows(string sketchToken, dynamic actionGroup, string groupId, dynamic preApplySketch, EntityCache applyCache)
        {
            try
            {
                Log.Info("CalculateShadows: calculating for " + groupId);
                SketchContext context = SketchContextRegistry.Get(sketchToken);
                if (context == null)
                {
                    Log.Warn("CalculateShadows: no context for token");
                    // Null here and on failure lets callers tell a missing result from an empty
                    // list of groups.
                    return null;
                }

                List<GeometryGroup> groups;
                // actionGroup and preApplySketch are Python objects, so the calculation holds the
                // GIL while it touches them.
                using (Py.GIL())
                {
                    groups = Calculator.CalculateGeometry(actionGroup, context, preApplySketch, applyCache);
                }

                Log.Info(string.Format("CalculateShadows: {0} groups for {1}", groups.Count, groupId));
                return groups;
            }
            catch (Exception ex)
            {
                Log.Error("CalculateShadows failed: " + ex.Message);
                return null;
            }
        }
    }
}
