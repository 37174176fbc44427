/*
 * The per-sketch state the converters share: the application, the document and the sketch being
 * read or written, plus the sketch's (cad_id, revision) identity. A new context starts at
 * revision 0 with a fresh GUID cad_id; each BumpRevision adds one to the revision and rolls the
 * cad_id to a new GUID. Trial marks a trial transaction, during which no driving dimension is
 * committed.
 */
using System;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// The sketch a conversion works in, and that sketch's (cad_id, revision) identity.
    /// </summary>
    public class SketchContext
    {
        private readonly object _lock = new object();
        private int _revision;
        private string _cadId = NewCadId();

        public SketchContext(ISldWorks app, IModelDoc2 doc, ISketch sketch)
        {
            App = app;
            Doc = doc;
            Sketch = sketch;
        }

        public ISldWorks App { get; }
        public IModelDoc2 Doc { get; }
        public ISketch Sketch { get; }

        /// <summary>
        /// The document's sketch manager, read on each use; null without a document.
        /// </summary>
        public SketchManager SketchManager => Doc?.SketchManager;

        /// <summary>
        /// Set by a transaction started as a trial; converters then skip steps that would commit
        /// to the model (such as driving dimensions).
        /// </summary>
        public bool Trial { get; set; }

        /// <summary>Number of BumpRevision calls so far; 0 for a new context.</summary>
        public int Revision
        {
            get { lock (_lock) return _revision; }
        }

        /// <summary>A GUID string naming the current revision of the sketch.</summary>
        public string CadId
        {
            get { lock (_lock) return _cadId; }
        }

        /// <summary>
        /// Marks the sketch as changed: the revision goes up by one and the cad_id rolls to a new
        /// GUID.
        /// </summary>
        public void BumpRevision()
        {
            lock (_lock)
            {
                _revision++;
                _cadId = NewCadId();
            }
        }

        private static string NewCadId() => Guid.NewGuid().ToString();
    }
}
