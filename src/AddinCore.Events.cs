/*
 * The host notifications AddinCore listens to. SubscribeToSwEvents hooks the application's idle,
 * document, file and command notifications and then the active document's; the per-document hooks
 * (selection, highlight, solve, undo/redo on the part, buffer swaps on its view) are moved to the
 * new document each time the active document changes, which also tells the next idle tick that
 * the document changed. UnsubscribeFromSwEvents unhooks all of it.
 */
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW
{
    public partial class AddinCore
    {
        /// <summary>
        /// Hooks the application's notifications and those of the document active now.
        /// </summary>
        private void SubscribeToSwEvents()
        {
            _swAppEvents = _swApp as SldWorks;
            if (_swAppEvents == null)
            {
                Log.Warn("Core: the application object raises no events; nothing subscribed.");
                return;
            }

            _swAppEvents.OnIdleNotify += OnIdlePoll;
            _swAppEvents.ActiveDocChangeNotify += OnActiveDocChange;
            _swAppEvents.ActiveModelDocChangeNotify += OnActiveModelDocChanged;
            _swAppEvents.DocumentLoadNotify2 += OnDocumentLoad;
            _swAppEvents.FileOpenNotify2 += OnFileOpenNotify2;
            _swAppEvents.FileOpenPostNotify += OnFileOpened;
            _swAppEvents.CommandOpenPreNotify += OnCommandOpenPre;
            _swAppEvents.CommandCloseNotify += OnCommandClose;

            SubscribeToActiveDocument();
        }

        /// <summary>
        /// Unhooks the document and application notifications. Safe to call when nothing was
        /// subscribed.
        /// </summary>
        private void UnsubscribeFromSwEvents()
        {
            UnsubscribeFromActiveDocument();

            if (_swAppEvents == null)
            {
                return;
            }
            _swAppEvents.OnIdleNotify -= OnIdlePoll;
            _swAppEvents.ActiveDocChangeNotify -= OnActiveDocChange;
            _swAppEvents.ActiveModelDocChangeNotify -= OnActiveModelDocChanged;
            _swAppEvents.DocumentLoadNotify2 -= OnDocumentLoad;
            _swAppEvents.FileOpenNotify2 -= OnFileOpenNotify2;
            _swAppEvents.FileOpenPostNotify -= OnFileOpened;
            _swAppEvents.CommandOpenPreNotify -= OnCommandOpenPre;
            _swAppEvents.CommandCloseNotify -= OnCommandClose;
            _swAppEvents = null;
        }

        /// <summary>
        /// Moves the per-document hooks to the active document. Only part documents are hooked;
        /// when the document differs from the one hooked before, the next idle tick is told.
        /// </summary>
        private void SubscribeToActiveDocument()
        {
            var part = _swApp?.ActiveDoc as PartDoc;
            if (part != null && ReferenceEquals(part, _partDocEvents))
            {
                return;
            }

            bool hadDocument = _partDocEvents != null;
            UnsubscribeFromActiveDocument();
            if (hadDocument || part != null)
            {
                _ssmPendingDocChange = true;
            }
            if (part == null)
            {
                return;
            }

            _partDocEvents = part;
            _partDocEvents.UserSelectionPostNotify += OnUserSelectionPost;
            _partDocEvents.DynamicHighlightNotify += OnDynamicHighlight;
            _partDocEvents.SketchSolveNotify += OnSketchSolve;
            _partDocEvents.UndoPreNotify += OnUndoPreNotify;
            _partDocEvents.UndoPostNotify += OnUndoPostNotify;
            _partDocEvents.RedoPreNotify += OnRedoPreNotify;
            _partDocEvents.RedoPostNotify += OnRedoPostNotify;

            _activeModelView = part.ActiveView as ModelView;
            if (_activeModelView != null)
            {
                _activeModelView.BufferSwapNotify += OnBufferSwap;
            }
            Log.Info($"Core: subscribed to document '{part.GetTitle()}'");
        }

        private void UnsubscribeFromActiveDocument()
        {
            if (_activeModelView != null)
            {
                _activeModelView.BufferSwapNotify -= OnBufferSwap;
                _activeModelView = null;
            }
            if (_partDocEvents == null)
            {
                return;
            }
            _partDocEvents.UserSelectionPostNotify -= OnUserSelectionPost;
            _partDocEvents.DynamicHighlightNotify -= OnDynamicHighlight;
            _partDocEvents.SketchSolveNotify -= OnSketchSolve;
            _partDocEvents.UndoPreNotify -= OnUndoPreNotify;
            _partDocEvents.UndoPostNotify -= OnUndoPostNotify;
            _partDocEvents.RedoPreNotify -= OnRedoPreNotify;
            _partDocEvents.RedoPostNotify -= OnRedoPostNotify;
            _partDocEvents = null;
        }
    }
}
