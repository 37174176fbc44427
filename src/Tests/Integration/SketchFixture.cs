/*
 * Creates a new part from the user's default part template, opens a sketch in it and gives tests
 * the application, document and sketch manager. Later calls close the open sketch and reopen one
 * on a standard plane or on a newly inserted offset plane, relying on InsertSketch toggling sketch
 * mode. GetDistinctRelations walks the active sketch's segments and then its points, and merges
 * their relations by a computed key. Dispose exits any open sketch and closes the document,
 * ignoring failures in either step.
 */
using System;
using System.Collections.Generic;
using Fennetec.Addin.SW.Conversion;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    /// Opens a new part and manages sketch lifecycle for a test, so each
    /// test gets a clean, deterministic sketch to build geometry into.
    /// </summary>
    public class SketchFixture : IDisposable
    {
        /// <summary>
        /// Set on the first Dispose call so that later calls return at once.
        /// </summary>
        private bool _disposed;

        public ISldWorks App { get; }
        public IModelDoc2 Doc { get; }
        public ISketchManager SketchMgr { get; }

        /// <summary>
        /// Convenience: the fixture itself converts to a full
        /// <see cref="SketchContext"/>, so any conversion code that takes
        /// one can be handed the fixture directly.
        /// </summary>
        public static implicit operator SketchContext(SketchFixture f)
            => new SketchContext(f.App, f.Doc, f.ActiveSketch);

        public SketchFixture(ISldWorks app) : this(app, null) { }

        /// <param name="plane">
        /// When supplied, the sketch is opened on this plane; otherwise
        /// on whatever plane SolidWorks defaults to for the new part.
        /// </param>
        public SketchFixture(ISldWorks app, Plane? plane)
        {
            App = app;
            // The template path comes from the user's preferences, so the part is built from
            // whatever default part template the installation has set.
            string template = app.GetUserPreferenceStringValue(
                (int)swUserPreferenceStringValue_e.swDefaultTemplatePart);
            Doc = app.NewDocument(template,
                (int)swDwgPaperSizes_e.swDwgPaperAsize, 0, 0) as IModelDoc2;

            // The document is null if NewDocument returns null or if its result is not a model
            // document.
            if (Doc == null)
                throw new InvalidOperationException("Failed to create new part document");

            // The plane must be selected before InsertSketch so that the new sketch is placed on
            // it; with nothing selected the default plane is used. A failed selection closes the
            // new document before the exception leaves the constructor.
            if (plane != null)
            {
                try { SelectPlane(plane.Value); }
                catch { Dispose(); throw; }
            }

            SketchMgr = Doc.SketchManager;
            // InsertSketch toggles sketch mode, and here it enters it.
            SketchMgr.InsertSketch(true);
        }

        public ISketch ActiveSketch => SketchMgr.ActiveSketch;

        /// <summary>
        /// Closes the current sketch and opens a new one on the given
        /// plane. Use this to iterate over every plane without
        /// tearing down the document and part.
        /// </summary>
        public ISketch SwitchToPlane(Plane plane)
        {
            // Because InsertSketch toggles, this call exits the open sketch and the later one
            // opens a new sketch; without the exit, the later call would close the old sketch
            // instead of opening one.
            if (SketchMgr.ActiveSketch != null)
                SketchMgr.InsertSketch(true);

            Doc.ClearSelection2(true);
            SelectPlane(plane);
            SketchMgr.InsertSketch(true);
            return ActiveSketch;
        }

        /// <summary>
        /// Inserts a reference plane at the given signed distance
        /// (in meters) from <paramref name="basePlane"/>, closes the
        /// current sketch, and opens a new one on that reference plane.
        /// The reference plane is deliberately left in the tree so it can
        /// be inspected in SolidWorks after the test run.
        /// </summary>
        public ISketch SwitchToOffsetPlane(Plane basePlane, double offsetMeters)
        {
            if (SketchMgr.ActiveSketch != null)
                SketchMgr.InsertSketch(true);

            Doc.ClearSelection2(true);
            SelectPlane(basePlane);

            // InsertRefPlane builds on the base plane selected just above and uses the distance
            // constraint with offsetMeters as the offset.
            var refPlane = Doc.FeatureManager.InsertRefPlane(
                (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance,
                offsetMeters, 0, 0,
                0, 0) as Feature;

            if (refPlane == null)
                throw new InvalidOperationException(
                    "Failed to create offset reference plane");

            Doc.ClearSelection2(true);
            // The new plane is selected again by its feature name, so the next InsertSketch opens
            // the sketch on it and not on the base plane.
            if (!Doc.Extension.SelectByID2(refPlane.Name, "PLANE",
                    0, 0, 0, false, 0, null, 0))
                throw new InvalidOperationException(
                    "Failed to select reference plane: " + refPlane.Name);

            SketchMgr.InsertSketch(true);
            return ActiveSketch;
        }

        private void SelectPlane(Plane plane)
        {
            string name = GetPlaneName(plane);
            if (!Doc.Extension.SelectByID2(name, "PLANE", 0, 0, 0, false, 0, null, 0))
                throw new InvalidOperationException("Failed to select plane: " + name);
        }

        /// <summary>
        /// Maps the three standard planes to the names used for selection, and any other enum value
        /// throws.
        /// </summary>
        private static string GetPlaneName(Plane plane)
        {
            switch (plane)
            {
                case Plane.Front: return "Front Plane";
                case Plane.Top:   return "Top Plane";
                case Plane.Right: return "Right Plane";
                default:
                    throw new ArgumentOutOfRangeException(nameof(plane), plane, "Unknown plane");
            }
        }

        public List<SketchRelation> GetDistinctRelations()
        {
            var relations = new List<SketchRelation>();
            // Holds the keys of relations already returned, so a relation reached from a segment
            // and again from one of its points is added only once.
            var seen = new HashSet<string>();
            ModelDocExtension ext = Doc.Extension;

            // With no active sketch, or an active sketch that is not a Sketch, an empty list is
            // returned.
            if (!(ActiveSketch is SolidWorks.Interop.sldworks.Sketch sk))
                return relations;

            // Segments are visited before points, so the result lists relations in the order they
            // are first reached, with segment relations first.
            if (sk.GetSketchSegments() is object[] segs)
                foreach (object o in segs)
                    if (o is SketchSegment seg)
                        CollectRelations(seg.GetRelations() as object[], ext, seen, relations);

            if (sk.GetSketchPoints2() is object[] pts)
                foreach (object o in pts)
                    if (o is SketchPoint pt)
                        CollectRelations(pt.GetRelations() as object[], ext, seen, relations);

            return relations;
        }

        private static void CollectRelations(
            object[] relations,
            IModelDocExtension ext,
            HashSet<string> seen,
            List<SketchRelation> result)
        {
            if (relations == null) return;
            foreach (object o in relations)
            {
                if (!(o is SketchRelation rel)) continue;
                string key = GetRelationKey(ext, rel);
                // HashSet.Add returns false for a key already seen, and that drops the duplicate.
                if (seen.Add(key))
                    result.Add(rel);
            }
        }

        // Prefer the persistent reference id for identity. Fall back to a
        // composite of relation type + definition entities when the persist
        // reference is unavailable, and to the relation's hash code as a
        // last resort.
        private static string GetRelationKey(IModelDocExtension ext, SketchRelation relation)
        {
            // A persistent reference identifies the relation itself and is preferred; BitConverter
            // turns its bytes into a hyphen-separated hex string.
            if (ext.GetPersistReference3(relation) is byte[] persistId)
                return $"pid:{BitConverter.ToString(persistId)}";

            int type = relation.GetRelationType();
            if (relation.GetDefinitionEntities2() is object[] entities && entities.Length > 0)
            {
                var ids = new List<string>(entities.Length);
                foreach (object entity in entities)
                {
                    object entityRef = ext.GetPersistReference3(entity);
                    ids.Add(entityRef is byte[] b ? BitConverter.ToString(b) : "?");
                }
                // Sorting makes the key independent of the order the entities come back in: entity
                // ids A and B give "A,B" in either order, and entities without a persistent
                // reference add "?".
                ids.Sort(StringComparer.Ordinal);
                return $"composite:{type}|{string.Join(",", ids)}";
            }

            // Reached only when the relation has no persistent reference and no definition
            // entities.
            return $"hash:{type}:{relation.GetHashCode()}";
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Each step has its own try, so a failure while leaving the sketch still lets the
            // document close.
            try
            {
                // Exit the active sketch so the new part can be saved/closed properly
                if (SketchMgr.ActiveSketch != null)
                    SketchMgr.InsertSketch(true);
            }
            catch { }

            try
            {
                // The document is closed by its title.
                App.CloseDoc(Doc.GetTitle());
            }
            catch { }
        }
    }
}
