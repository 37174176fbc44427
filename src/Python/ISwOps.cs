/*
 * The sketch, transaction and shadow operations that SolidWorksAdapter forwards to. SwOps is the
 * implementation over the live host; tests inject a fake through SolidWorksAdapter.Ops.
 */
using System.Collections.Generic;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;

namespace Fennetec.Addin.SW.Python
{
    public interface ISwOps
    {
        object ReadSketch(string sketchToken);
        object AddEntity(object entity, string sketchToken, EntityCache cache);
        bool IsOverconstrained(string sketchToken);
        string GetSketchName(string sketchToken);
        bool TxStart(string sketchToken, bool trial);
        bool TxActive();
        bool TxCommit();
        bool TxAbort();
        bool TxReleaseAbandoned();
        bool RecoverAbandoned();
        List<GeometryGroup> CalculateShadows(string sketchToken, object actionGroup, string groupId,
            object preApplySketch, EntityCache applyCache);
    }
}
