// Stand-in for the CAD host's interop API (not the real host): the in-memory part document with
// its features, selection, view, relations, dimensions and undo/redo history.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public partial class ModelDoc2 : IModelDoc2
    {
        internal readonly SldWorks App;
        private readonly string _title;
        private readonly int _docType;
        private long _nextPersistId;
        private readonly Dictionary<string, int> _featureCounters = new Dictionary<string, int>();

        internal readonly List<Feature> Features = new List<Feature>();
        internal SketchObject ActiveSketchInternal;
        internal readonly SelectionMgr Selection;
        internal readonly Feature FrontPlane;

        internal ModelDoc2(SldWorks app, string title, int docType)
        {
            App = app;
            _title = title;
            _docType = docType;
            Selection = new SelectionMgr(this);
            SketchManager = new SketchManager(this);
            Extension = new ModelDocExtension(this);
            FeatureManager = new FeatureManager(this);
            ActiveView = new ModelView(this);
            // Standard features: the three planes and the origin.
            FrontPlane = new Feature(this, "Front Plane", "RefPlane") { PlaneFrame = Frame((1, 0, 0), (0, 1, 0), (0, 0, 0)) };
            Features.Add(FrontPlane);
            Features.Add(new Feature(this, "Top Plane", "RefPlane") { PlaneFrame = Frame((1, 0, 0), (0, 0, -1), (0, 0, 0)) });
            Features.Add(new Feature(this, "Right Plane", "RefPlane") { PlaneFrame = Frame((0, 0, -1), (0, 1, 0), (0, 0, 0)) });
            var origin = new SketchObject(this, "Origin", FrontPlane.PlaneFrame, "OriginProfileFeature");
            origin.LoosePoints.Add(new SketchPoint(origin, 0, 0, 0));
            Features.Add(origin);
        }

        /// <summary>Sketch-to-model array: x axis, y axis, normal, origin, scale.</summary>
        internal static double[] Frame((double x, double y, double z) u, (double x, double y, double z) v, (double x, double y, double z) o)
        {
            var n = (x: u.y * v.z - u.z * v.y, y: u.z * v.x - u.x * v.z, z: u.x * v.y - u.y * v.x);
            return new[] { u.x, u.y, u.z, v.x, v.y, v.z, n.x, n.y, n.z, o.x, o.y, o.z, 1, 0, 0, 0 };
        }

        internal long NextPersistId() => ++_nextPersistId;
        internal int NextFeatureIndex(string baseName)
        {
            _featureCounters.TryGetValue(baseName, out int n);
            _featureCounters[baseName] = ++n;
            return n;
        }

        public string GetTitle() => _title;
        public string GetPathName() => "";
        /// <summary>swDocumentTypes_e value of the document.</summary>
        public new int GetType() => _docType;

        public SketchManager SketchManager { get; }
        public ModelDocExtension Extension { get; }
        public FeatureManager FeatureManager { get; }
        public object SelectionManager => Selection;
        public object ActiveView { get; }
        public ModelView GetFirstModelView() => (ModelView)ActiveView;

        public object FirstFeature() => Features.FirstOrDefault();

        public void ClearSelection2(bool All) => Selection.Clear();

        public void ViewZoomTo2(double X1, double Y1, double Z1, double X2, double Y2, double Z2) => GetFirstModelView().ZoomTo(X1, Y1, X2, Y2);
        /// <summary>
        /// The body is empty in this stub: the view's scale and shown area stay as they are,
        /// whereas the host's call zooms the view so the whole model fits the window.
        /// </summary>
        public void ViewZoomtofit2() { }
        public void GraphicsRedraw2() => GetFirstModelView().GraphicsRedraw(null);
        /// <summary>
        /// Both rebuild calls report success at once in this stub without recomputing any feature
        /// or sketch, whereas the host regenerates the model and can report a failed rebuild.
        /// </summary>
        public bool EditRebuild3() => true;
        public bool ForceRebuild3(bool TopOnly) => true;

        // ---- relations ----

        private static readonly Dictionary<string, swConstraintType_e> ConstraintNames = new Dictionary<string, swConstraintType_e>
        {
            ["sgHORIZONTAL"] = swConstraintType_e.swConstraintType_HORIZONTAL,
            ["sgHORIZONTAL2D"] = swConstraintType_e.swConstraintType_HORIZONTAL,
            ["sgHORIZONTAL2POINTS"] = swConstraintType_e.swConstraintType_HORIZONTAL,
            ["sgVERTICAL"] = swConstraintType_e.swConstraintType_VERTICAL,
            ["sgVERTICAL2D"] = swConstraintType_e.swConstraintType_VERTICAL,
            ["sgVERTICAL2POINTS"] = swConstraintType_e.swConstraintType_VERTICAL,
            ["sgTANGENT"] = swConstraintType_e.swConstraintType_TANGENT,
            ["sgPARALLEL"] = swConstraintType_e.swConstraintType_PARALLEL,
            ["sgPERPENDICULAR"] = swConstraintType_e.swConstraintType_PERPENDICULAR,
            ["sgCOINCIDENT"] = swConstraintType_e.swConstraintType_COINCIDENT,
            ["sgCONCENTRIC"] = swConstraintType_e.swConstraintType_CONCENTRIC,
            ["sgSYMMETRIC"] = swConstraintType_e.swConstraintType_SYMMETRIC,
            ["sgATMIDDLE"] = swConstraintType_e.swConstraintType_ATMIDDLE,
            ["sgSAMELENGTH"] = swConstraintType_e.swConstraintType_SAMELENGTH,
            ["sgFIXED"] = swConstraintType_e.swConstraintType_FIXED,
            ["sgCOLINEAR"] = swConstraintType_e.swConstraintType_COLINEAR,
            ["sgEQUALCURVATURE"] = swConstraintType_e.swConstraintType_EQUALCURVATURE,
            ["sgG3TOUCH"] = swConstraintType_e.swConstraintType_SMOOTH,
        };

        /// <summary>
        /// Adds the named relation ("sgHORIZONTAL", ...) to the selected sketch entities of the
        /// active sketch. Horizontal, vertical and fixed on several segments give one relation per
        /// segment; every other relation takes the whole selection, in selection order.
        /// </summary>
        public void SketchAddConstraints(string IdStr)
        {
            var s = ActiveSketchInternal;
            if (s == null || IdStr == null || !ConstraintNames.TryGetValue(IdStr, out var type)) return;
            var ents = Selection.Items.Select(i => i.Obj).Where(o => o is StandInEntity).Distinct().ToArray();
            if (ents.Length == 0) return;
            bool perEntity = (type == swConstraintType_e.swConstraintType_HORIZONTAL
                              || type == swConstraintType_e.swConstraintType_VERTICAL
                              || type == swConstraintType_e.swConstraintType_FIXED)
                             && (ents.All(e => e is SketchSegment) || type == swConstraintType_e.swConstraintType_FIXED);
            if (!perEntity && ents.Length < MinEntities(type)) return;
            using (Edit())
            {
                NoteEdit();
                if (perEntity)
                    foreach (var e in ents) s.AddWithEffect(new SketchRelation(s, (int)type, new[] { e }));
                else
                {
                    // A torsion-continuous (G3) joint is curvature-continuous too: the host keeps both relations.
                    if (type == swConstraintType_e.swConstraintType_SMOOTH)
                        s.Relations.Add(new SketchRelation(s, (int)swConstraintType_e.swConstraintType_EQUALCURVATURE, ents));
                    s.AddWithEffect(new SketchRelation(s, (int)type, ents));
                }
            }
        }

        private static int MinEntities(swConstraintType_e type)
        {
            switch (type)
            {
                case swConstraintType_e.swConstraintType_HORIZONTAL:
                case swConstraintType_e.swConstraintType_VERTICAL:
                    return 2;
                case swConstraintType_e.swConstraintType_SYMMETRIC:
                    return 3;
                default:
                    return 2;
            }
        }

        // ---- dimensions ----

        public object AddDimension2(double X, double Y, double Z) => AddDim(X, Y, Z, 0);
        public object AddHorizontalDimension2(double X, double Y, double Z) => AddDim(X, Y, Z, (int)swDimensionType_e.swHorLinearDimension);
        public object AddVerticalDimension2(double X, double Y, double Z) => AddDim(X, Y, Z, (int)swDimensionType_e.swVertLinearDimension);
        public object AddRadialDimension2(double X, double Y, double Z) => AddDim(X, Y, Z, (int)swDimensionType_e.swRadialDimension);
        public object AddDiameterDimension2(double X, double Y, double Z) => AddDim(X, Y, Z, (int)swDimensionType_e.swDiameterDimension);

        /// <summary>
        /// Places a dimension of the given swDimensionType_e (0: chosen from the selection) on the
        /// selected entities; its value is measured from the geometry. Null when it does not fit.
        /// </summary>
        internal DisplayDimension AddDim(double x, double y, double z, int type)
        {
            var s = ActiveSketchInternal;
            if (s == null) return null;
            var ents = Selection.Items.Select(i => i.Obj).Where(o => o is StandInEntity).Distinct().ToArray();
            var m = DimensionMeasure.Measure(ents, type);
            if (m == null) return null;
            using (Edit())
            {
                NoteEdit();
                var dd = new DisplayDimension(s, m.Value.type, m.Value.value, m.Value.diametric, ents, new[] { x, y, z },
                    s.NextDimensionName());
                s.Dimensions.Add(dd);
                // A dimension on geometry that can no longer change size is created driven.
                if (!s.DimensionIsFree(dd)) dd.Dim.Driven = (int)swDimensionDrivenState_e.swDimensionDriven;
                Selection.Clear();
                return dd;
            }
        }

        /// <summary>
        /// Only the insertion point and the text are used in this stub; Alignment, FlipDirection,
        /// HorizontalMirror, WidthFactor and SpaceBetweenChars are ignored, whereas the host
        /// applies them to the placed text.
        /// </summary>
        public SketchText InsertSketchText(double Ptx, double Pty, double Ptz, string Text, int Alignment,
            int FlipDirection, int HorizontalMirror, int WidthFactor, int SpaceBetweenChars)
        {
            var s = ActiveSketchInternal;
            if (s == null || string.IsNullOrEmpty(Text)) return null;
            NoteEdit();
            var t = new SketchText(s, new SketchPoint(s, Ptx, Pty, Ptz), Text);
            s.Segments.Add(t);
            return t;
        }

        // ---- undo / redo ----

        private class UndoEntry
        {
            public string Name;
            public Dictionary<object, object> State;
        }

        private readonly List<UndoEntry> _undo = new List<UndoEntry>();
        private readonly List<UndoEntry> _redo = new List<UndoEntry>();
        private long _editCount;
        private bool _recording;
        private long _recordStartCount;
        private Dictionary<object, object> _recordStart;
        private int _scopeDepth;
        private bool _scopeNoted;
        private bool _restoring;

        /// <summary>Groups the edits of one call into one undo step.</summary>
        internal IDisposable Edit()
        {
            if (_scopeDepth++ == 0) _scopeNoted = false;
            return new Scope(() => _scopeDepth--);
        }

        private sealed class Scope : IDisposable
        {
            private Action _end;
            public Scope(Action end) { _end = end; }
            public void Dispose() { _end?.Invoke(); _end = null; }
        }

        /// <summary>Called before every change of document state.</summary>
        internal void NoteEdit()
        {
            if (_restoring) return;
            if (_scopeDepth > 0)
            {
                if (_scopeNoted) return;
                _scopeNoted = true;
            }
            _editCount++;
            if (_recording) return;
            _undo.Add(new UndoEntry { Name = "Edit", State = Snapshot() });
            _redo.Clear();
        }

        internal void StartRecording()
        {
            _recording = true;
            _recordStartCount = _editCount;
            _recordStart = Snapshot();
        }

        /// <summary>Closes a recording; true when something was changed while it was open.</summary>
        internal bool FinishRecording(string name, bool hidden)
        {
            if (!_recording) return false;
            _recording = false;
            bool changed = _editCount != _recordStartCount;
            if (changed)
            {
                // A hidden step gets no entry of its own: the step before it (if any) undoes it too.
                if (!hidden) _undo.Add(new UndoEntry { Name = name, State = _recordStart });
                _redo.Clear();
            }
            _recordStart = null;
            return changed;
        }

        /// <summary>Names of the undo steps, latest last (for a start program's checks).</summary>
        public string[] UndoHistory => _undo.Select(u => u.Name).ToArray();

        public bool EditUndo2(int Steps)
        {
            (this as PartDoc)?.RaiseUndoPreNotify();
            bool any = Step(_undo, _redo, Steps);
            (this as PartDoc)?.RaiseUndoPostNotify();
            return any;
        }

        public bool EditRedo2(int Steps)
        {
            (this as PartDoc)?.RaiseRedoPreNotify();
            bool any = Step(_redo, _undo, Steps);
            (this as PartDoc)?.RaiseRedoPostNotify();
            return any;
        }

        private bool Step(List<UndoEntry> from, List<UndoEntry> to, int steps)
        {
            bool any = false;
            for (int i = 0; i < Math.Max(1, steps) && from.Count > 0; i++)
            {
                var e = from[from.Count - 1];
                from.RemoveAt(from.Count - 1);
                to.Add(new UndoEntry { Name = e.Name, State = Snapshot() });
                Restore(e.State);
                any = true;
            }
            Selection.Clear();
            return any;
        }

        private Dictionary<object, object> Snapshot()
        {
            var st = new Dictionary<object, object>
            {
                [this] = new object[] { Features.ToList(), ActiveSketchInternal }
            };
            foreach (var sk in Features.OfType<SketchObject>())
            {
                st[sk] = sk.SaveState();
                foreach (var o in sk.StatefulObjects())
                {
                    switch (o)
                    {
                        case StandInEntity en: st[en] = en.SaveState(); break;
                        case SketchRelation r: st[r] = r.Suppressed; break;
                        case DisplayDimension d: st[d] = d.SaveState(); break;
                    }
                }
            }
            return st;
        }

        private void Restore(Dictionary<object, object> st)
        {
            _restoring = true;
            try
            {
                var docState = (object[])st[this];
                Features.Clear();
                Features.AddRange((List<Feature>)docState[0]);
                ActiveSketchInternal = (SketchObject)docState[1];
                foreach (var kv in st)
                {
                    switch (kv.Key)
                    {
                        case SketchObject sk: sk.RestoreState(kv.Value); break;
                        case StandInEntity en: en.RestoreState(kv.Value); break;
                        case SketchRelation r: r.Suppressed = (bool)kv.Value; break;
                        case DisplayDimension d: d.RestoreState(kv.Value); break;
                    }
                }
            }
            finally { _restoring = false; }
        }
    }

    /// <summary>A part document; carries the document notify events.</summary>
    public partial class PartDoc : ModelDoc2
    {
        internal PartDoc(SldWorks app, string title) : base(app, title, (int)swDocumentTypes_e.swDocPART) { }

        public event DPartDocEvents_UserSelectionPostNotifyEventHandler UserSelectionPostNotify;
        public event DPartDocEvents_DynamicHighlightNotifyEventHandler DynamicHighlightNotify;
        public event DPartDocEvents_SketchSolveNotifyEventHandler SketchSolveNotify;
        public event DPartDocEvents_UndoPreNotifyEventHandler UndoPreNotify;
        public event DPartDocEvents_UndoPostNotifyEventHandler UndoPostNotify;
        public event DPartDocEvents_RedoPreNotifyEventHandler RedoPreNotify;
        public event DPartDocEvents_RedoPostNotifyEventHandler RedoPostNotify;
        public event DPartDocEvents_DestroyNotify2EventHandler DestroyNotify2;

        // Raisers for a start program (and for the document itself).
        public void RaiseUserSelectionPostNotify() => UserSelectionPostNotify?.Invoke();
        public void RaiseDynamicHighlightNotify(bool highlightOn) => DynamicHighlightNotify?.Invoke(highlightOn);
        public void RaiseSketchSolveNotify(string featName = null)
            => SketchSolveNotify?.Invoke(featName ?? ActiveSketchInternal?.Name ?? "");
        public void RaiseUndoPreNotify() => UndoPreNotify?.Invoke();
        public void RaiseUndoPostNotify() => UndoPostNotify?.Invoke();
        public void RaiseRedoPreNotify() => RedoPreNotify?.Invoke();
        public void RaiseRedoPostNotify() => RedoPostNotify?.Invoke();
        internal void RaiseDestroyNotify2(int destroyType) => DestroyNotify2?.Invoke(destroyType);
    }

    public partial class ModelDocExtension : IModelDocExtension
    {
        private readonly ModelDoc2 _doc;
        private readonly Dictionary<int, bool> _toggles = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> _integers = new Dictionary<int, int>();

        internal ModelDocExtension(ModelDoc2 doc) { _doc = doc; }

        /// <summary>Selects a feature (plane, sketch) by name; the type string is not checked beyond that.</summary>
        public bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark,
            object Callout, int SelectOption)
        {
            // Only a feature whose name matches exactly can be selected here; Type, the X, Y and Z
            // point, Callout and SelectOption are ignored, whereas the host uses the type string
            // to find the named entity and can select by point when no name is given.
            var f = _doc.Features.FirstOrDefault(x => x.Name == Name);
            if (f == null) return false;
            return _doc.Selection.Select(f, Append, Mark);
        }

        /// <summary>Deletes the selected sketch entities (with their relations and dimensions).</summary>
        public bool DeleteSelection2(int Options)
        {
            // Options is ignored in this stub, whereas the host uses it to choose whether absorbed
            // features and child features are deleted as well.
            var s = _doc.ActiveSketchInternal;
            var sel = _doc.Selection.Items.Select(i => i.Obj).ToList();
            if (s == null || sel.Count == 0) return false;
            using (_doc.Edit())
            {
                _doc.NoteEdit();
                foreach (var o in sel)
                {
                    switch (o)
                    {
                        case SketchSegment seg:
                            s.Segments.Remove(seg);
                            var gone = new HashSet<object>(seg.OwnPoints.Where(p => !s.Segments.Any(x => x.OwnPoints.Contains(p))));
                            gone.Add(seg);
                            s.Relations.RemoveAll(r => r.Entities.Any(gone.Contains));
                            s.Dimensions.RemoveAll(d => d.Attached.Any(gone.Contains));
                            break;
                        case SketchPoint p:
                            s.LoosePoints.Remove(p);
                            s.Relations.RemoveAll(r => r.Entities.Contains(p));
                            s.Dimensions.RemoveAll(d => d.Attached.Contains(p));
                            break;
                        case SketchRelation r:
                            s.Relations.Remove(r);
                            break;
                        case DisplayDimension d:
                            s.Dimensions.Remove(d);
                            break;
                    }
                }
            }
            _doc.Selection.Clear();
            return true;
        }

        /// <summary>A persistent id (bytes) for entities, relations, dimensions and features; null otherwise.</summary>
        public object GetPersistReference3(object Dispatch)
        {
            long id;
            switch (Dispatch)
            {
                case StandInEntity e: id = e.PersistId; break;
                case SketchRelation r: id = r.PersistId; break;
                case DisplayDimension d: id = d.PersistId; break;
                case Feature f: id = f.PersistId; break;
                default: return null;
            }
            var bytes = new List<byte>(BitConverter.GetBytes(_doc.GetHashCode()));
            bytes.AddRange(BitConverter.GetBytes(id));
            return bytes.ToArray();
        }

        public object GetObjectByPersistReference3(object PersistReference, out int ErrorCode)
        {
            ErrorCode = 1;
            if (!(PersistReference is byte[] b)) return null;
            foreach (var f in _doc.Features)
            {
                if (Same(f, b)) { ErrorCode = 0; return f; }
                if (f is SketchObject s)
                    foreach (var o in s.StatefulObjects())
                        if (Same(o, b)) { ErrorCode = 0; return o; }
            }
            return null;
        }

        /// <summary>1 when two persistent references are the same, 0 otherwise.</summary>
        public int IsSamePersistentID(object PersistId1, object PersistId2)
            => PersistId1 is byte[] a && PersistId2 is byte[] b && a.SequenceEqual(b) ? 1 : 0;

        private bool Same(object o, byte[] b) => GetPersistReference3(o) is byte[] x && x.SequenceEqual(b);

        public void StartRecordingUndoObject() => _doc.StartRecording();
        public bool FinishRecordingUndoObject2(string Name, bool Hidden) => _doc.FinishRecording(Name, Hidden);

        /// <summary>
        /// The toggle is stored per preference value alone, and UserPreferenceOption is ignored; a
        /// toggle that was never set reads false here, whereas the host returns its own current
        /// setting.
        /// </summary>
        public bool GetUserPreferenceToggle(int UserPreferenceValue, int UserPreferenceOption)
            => _toggles.TryGetValue(UserPreferenceValue, out bool v) && v;

        public bool SetUserPreferenceToggle(int UserPreferenceValue, int UserPreferenceOption, bool Value)
        {
            _toggles[UserPreferenceValue] = Value;
            return true;
        }

        /// <summary>
        /// As with toggles, the option argument is ignored and an integer preference that was never
        /// set reads 0, whereas the host returns its own current value.
        /// </summary>
        public int GetUserPreferenceInteger(int UserPreferenceValue, int UserPreferenceOption)
            => _integers.TryGetValue(UserPreferenceValue, out int v) ? v : 0;

        public bool SetUserPreferenceInteger(int UserPreferenceValue, int UserPreferenceOption, int Value)
        {
            _integers[UserPreferenceValue] = Value;
            return true;
        }

        /// <summary>Dimension of the given swDimensionType_e on the selection; error 0 on success.</summary>
        public object AddSpecificDimension(double X, double Y, double Z, int DimType, ref int Error)
        {
            var d = _doc.AddDim(X, Y, Z, DimType);
            Error = d == null ? 1 : 0;
            return d;
        }
    }

    public partial class SelectData : ISelectData
    {
        public int Mark { get; set; }
    }

    public partial class SelectionMgr : ISelectionMgr
    {
        private readonly ModelDoc2 _doc;
        internal readonly List<(object Obj, int Mark)> Items = new List<(object Obj, int Mark)>();

        internal SelectionMgr(ModelDoc2 doc) { _doc = doc; }

        internal bool Select(object o, bool append, int mark)
        {
            if (!append) Items.Clear();
            if (!Items.Any(i => ReferenceEquals(i.Obj, o))) Items.Add((o, mark));
            return true;
        }

        internal void Clear() => Items.Clear();

        private List<(object Obj, int Mark)> WithMark(int mark)
            => mark == -1 ? Items : Items.Where(i => i.Mark == mark).ToList();

        public int GetSelectedObjectCount2(int Mark) => WithMark(Mark).Count;

        /// <summary>The selected object at a 1-based index.</summary>
        public object GetSelectedObject6(int Index, int Mark)
        {
            var l = WithMark(Mark);
            return Index >= 1 && Index <= l.Count ? l[Index - 1].Obj : null;
        }

        /// <summary>swSelectType_e of the selected object at a 1-based index.</summary>
        public int GetSelectedObjectType3(int Index, int Mark)
        {
            switch (GetSelectedObject6(Index, Mark))
            {
                case SketchText _: return (int)swSelectType_e.swSelSKETCHTEXT;
                case SketchSegment _: return (int)swSelectType_e.swSelSKETCHSEGS;
                case SketchPoint _: return (int)swSelectType_e.swSelSKETCHPOINTS;
                case SketchObject _: return (int)swSelectType_e.swSelSKETCHES;
                case Feature _: return (int)swSelectType_e.swSelDATUMPLANES;
                case DisplayDimension _: return (int)swSelectType_e.swSelDIMENSIONS;
                case SketchRelation _: return (int)swSelectType_e.swSelSKETCHRELATIONS;
                default: return (int)swSelectType_e.swSelNOTHING;
            }
        }

        public int GetSelectedObjectMark(int Index)
        {
            return Index >= 1 && Index <= Items.Count ? Items[Index - 1].Mark : 0;
        }

        public SelectData CreateSelectData() => new SelectData();

        public bool DeSelect2(int Index, int Mark)
        {
            var o = GetSelectedObject6(Index, Mark);
            if (o == null) return false;
            Items.RemoveAll(i => ReferenceEquals(i.Obj, o));
            return true;
        }
    }

    public partial class ModelView : IModelView
    {
        private readonly ModelDoc2 _doc;
        internal ModelView(ModelDoc2 doc) { _doc = doc; }

        public bool EnableGraphicsUpdate { get; set; } = true;
        public double Scale2 { get; set; } = 1.0;

        public event DModelViewEvents_BufferSwapNotifyEventHandler BufferSwapNotify;
        public event DModelViewEvents_RepaintNotifyEventHandler RepaintNotify;

        /// <summary>Zooms by a factor; a repaint (buffer swap) follows when graphics updates are on.</summary>
        public void ZoomByFactor(double Factor)
        {
            Scale2 *= Factor;
            if (EnableGraphicsUpdate) RaiseBufferSwapNotify();
        }

        public void GraphicsRedraw(object Rect) { if (EnableGraphicsUpdate) RaiseBufferSwapNotify(); }

        public void RaiseBufferSwapNotify() => Frame(() => BufferSwapNotify?.Invoke());
        public void RaiseRepaintNotify(int paintType) => RepaintNotify?.Invoke(paintType);
    }

    public partial class Feature : IFeature
    {
        internal readonly ModelDoc2 Doc;
        internal readonly long PersistId;
        private readonly string _typeName;
        /// <summary>For planes: the sketch-to-model frame of a sketch placed on them.</summary>
        internal double[] PlaneFrame;

        internal Feature(ModelDoc2 doc, string name, string typeName)
        {
            Doc = doc;
            Name = name;
            _typeName = typeName;
            PersistId = doc.NextPersistId();
        }

        public string Name { get; set; }
        public string GetTypeName2() => _typeName;
        public string GetTypeName() => _typeName;

        public object GetNextFeature()
        {
            int i = Doc.Features.IndexOf(this);
            return i >= 0 && i + 1 < Doc.Features.Count ? Doc.Features[i + 1] : null;
        }

        public virtual object GetSpecificFeature2() => this;
        public virtual object GetFirstDisplayDimension() => null;
        public virtual object GetNextDisplayDimension(object Cursor) => null;

        public bool Select2(bool Append, int Mark) => Doc.Selection.Select(this, Append, Mark);
    }

    public partial class FeatureManager : IFeatureManager
    {
        private readonly ModelDoc2 _doc;
        internal FeatureManager(ModelDoc2 doc) { _doc = doc; }

        /// <summary>
        /// Inserts a reference plane at the selected plane; with the distance constraint it is
        /// offset by FirstConstraintValue along the selected plane's normal.
        /// </summary>
        public object InsertRefPlane(int FirstConstraint, double FirstConstraintValue, int SecondConstraint,
            double SecondConstraintValue, int ThirdConstraint, double ThirdConstraintValue)
        {
            // Only the first constraint is applied, and only when it includes the distance flag;
            // the second and third constraints and their values are ignored, whereas the host can
            // use up to three references and constraints to define the plane.
            var basePlane = _doc.Selection.Items.Select(i => i.Obj).OfType<Feature>().FirstOrDefault(f => f.PlaneFrame != null);
            if (basePlane == null) return null;
            var fr = (double[])basePlane.PlaneFrame.Clone();
            if ((FirstConstraint & (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance) != 0)
                for (int k = 0; k < 3; k++) fr[9 + k] += fr[6 + k] * FirstConstraintValue;
            _doc.NoteEdit();
            var plane = new Feature(_doc, "Plane" + _doc.NextFeatureIndex("Plane"), "RefPlane") { PlaneFrame = fr };
            _doc.Features.Add(plane);
            _doc.Selection.Clear();
            return plane;
        }
    }
}
