/*
 * Stand-in for the CAD host's interop API (not the real host): document and view event delegates.
 */
namespace SolidWorks.Interop.sldworks
{
    /// <summary>
    /// Declared empty here, while the host's ISelectData carries members such as Mark.
    /// </summary>
    public interface ISelectData { }

    public delegate int DPartDocEvents_UserSelectionPostNotifyEventHandler();
    public delegate int DPartDocEvents_DynamicHighlightNotifyEventHandler(bool highlightOn);
    public delegate int DPartDocEvents_SketchSolveNotifyEventHandler(string featName);
    public delegate int DPartDocEvents_UndoPreNotifyEventHandler();
    public delegate int DPartDocEvents_UndoPostNotifyEventHandler();
    public delegate int DPartDocEvents_RedoPreNotifyEventHandler();
    public delegate int DPartDocEvents_RedoPostNotifyEventHandler();
    public delegate int DPartDocEvents_DestroyNotify2EventHandler(int destroyType);
    public delegate int DModelViewEvents_BufferSwapNotifyEventHandler();
    public delegate int DModelViewEvents_RepaintNotifyEventHandler(int repaintType);
}
