// Stand-in for the CAD host's interop API (not the real host): sketches and sketch entities.
// A small in-memory model: entities, their points, relations and dimensions are stored and read
// back as created. There is no constraint solver; a relation or driving dimension only has its
// direct effect on the geometry (Effects.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>Common part of the stand-in's sketch points and segments.</summary>
    public abstract class StandInEntity
    {
        internal SketchObject OwnerSketch;
        internal readonly long PersistId;
        internal readonly int Serial;

        internal StandInEntity(SketchObject owner)
        {
            OwnerSketch = owner;
            PersistId = owner.Doc.NextPersistId();
            Serial = owner.NextSerial();
        }

        internal ModelDoc2 Doc => OwnerSketch.Doc;

        /// <summary>Selects the entity (append keeps the current selection).</summary>
        public bool Select4(bool Append, SelectData Data)
            => Doc.Selection.Select(this, Append, Data?.Mark ?? 0);

        public object GetRelations()
        {
            var rels = OwnerSketch.Relations.Where(r => r.Entities.Contains(this)).Cast<object>().ToArray();
            return rels.Length == 0 ? null : rels;
        }

        internal abstract object SaveState();
        internal abstract void RestoreState(object state);
    }

    public partial class SketchPoint : StandInEntity, ISketchPoint
    {
        private double _x, _y, _z;

        internal SketchPoint(SketchObject owner, double x, double y, double z) : base(owner)
        {
            _x = x; _y = y; _z = z;
        }

        public double X { get => _x; set { Doc.NoteEdit(); _x = value; } }
        public double Y { get => _y; set { Doc.NoteEdit(); _y = value; } }
        public double Z { get => _z; set { Doc.NoteEdit(); _z = value; } }
        public int Color { get; set; }

        public object GetID() => new int[] { 1, Serial };

        public bool SetCoords(double X, double Y, double Z)
        {
            Doc.NoteEdit();
            _x = X; _y = Y; _z = Z;
            return true;
        }

        internal (double x, double y, double z) P => (_x, _y, _z);

        internal override object SaveState() => new[] { _x, _y, _z };
        internal override void RestoreState(object state)
        {
            var s = (double[])state;
            _x = s[0]; _y = s[1]; _z = s[2];
        }
    }

    public partial class SketchSegment : StandInEntity, ISketchSegment
    {
        private readonly int _segType;
        private readonly string _name;
        private bool _construction;
        private int _style;

        internal SketchSegment(SketchObject owner, int segType, string baseName) : base(owner)
        {
            _segType = segType;
            _name = baseName + owner.NextNameIndex(baseName);
        }

        /// <summary>swSketchSegments_e value of the segment (hides object.GetType as the host does).</summary>
        public new int GetType() => _segType;

        public string GetName() => _name;
        public object GetID() => new int[] { 2, Serial };
        public Sketch GetSketch() => OwnerSketch;

        public bool ConstructionGeometry { get => _construction; set { Doc.NoteEdit(); _construction = value; } }
        public int Style { get => _style; set { Doc.NoteEdit(); _style = value; } }

        /// <summary>The segment's own points (end points, centres, control points).</summary>
        internal virtual IEnumerable<SketchPoint> OwnPoints => Enumerable.Empty<SketchPoint>();

        /// <summary>Point at parameter t in sketch space, t running over [T0, T1].</summary>
        internal virtual (double x, double y, double z) At(double t) => (0, 0, 0);
        internal virtual double T0 => 0;
        internal virtual double T1 => 1;
        internal virtual bool Closed => false;

        /// <summary>
        /// For a line this sum is exact, because its At is linear. For ellipses, splines and
        /// parabolas it adds 256 chords, so the result is slightly short of the true curve length
        /// that the host reports.
        /// </summary>
        public virtual double GetLength()
        {
            const int n = 256;
            double len = 0;
            var prev = At(T0);
            for (int i = 1; i <= n; i++)
            {
                var p = At(T0 + (T1 - T0) * i / n);
                len += Geo.Dist(prev, p);
                prev = p;
            }
            return len;
        }

        /// <summary>The segment's curve in model space.</summary>
        public object GetCurve() => new Curve(this);

        internal override object SaveState() => new object[] { _construction, _style };
        internal override void RestoreState(object state)
        {
            var s = (object[])state;
            _construction = (bool)s[0]; _style = (int)s[1];
        }
    }

    public partial class SketchLine : SketchSegment, ISketchLine
    {
        internal readonly SketchPoint Start, End;

        internal SketchLine(SketchObject owner, SketchPoint start, SketchPoint end)
            : base(owner, 0, "Line")
        {
            Start = start; End = end;
        }

        public object GetStartPoint2() => Start;
        public object GetEndPoint2() => End;

        internal override IEnumerable<SketchPoint> OwnPoints => new[] { Start, End };
        internal override double T1 => Geo.Dist(Start.P, End.P);
        internal override (double x, double y, double z) At(double t)
        {
            double l = T1;
            double f = l == 0 ? 0 : t / l;
            return Geo.Lerp(Start.P, End.P, f);
        }
    }

    public partial class SketchArc : SketchSegment, ISketchArc
    {
        internal readonly SketchPoint Center, Start, End;
        internal readonly int Direction;

        internal SketchArc(SketchObject owner, SketchPoint center, SketchPoint start, SketchPoint end, int direction)
            : base(owner, 1, "Arc")
        {
            Center = center; Start = start; End = end;
            Direction = direction < 0 ? -1 : 1;
        }

        public object GetCenterPoint2() => Center;
        public object GetStartPoint2() => Start;
        public object GetEndPoint2() => End;
        public double GetRadius() => Geo.Dist(Center.P, Start.P);
        /// <summary>1 counterclockwise, -1 clockwise.</summary>
        public int GetRotationDir() => Direction;
        public int IsCircle() => ReferenceEquals(Start, End) ? 1 : 0;

        internal override IEnumerable<SketchPoint> OwnPoints
            => ReferenceEquals(Start, End) ? new[] { Center, Start } : new[] { Center, Start, End };
        internal override bool Closed => ReferenceEquals(Start, End);
        private double A0 => Math.Atan2(Start.Y - Center.Y, Start.X - Center.X);
        private double Sweep
        {
            get
            {
                if (Closed) return 2 * Math.PI;
                double a1 = Math.Atan2(End.Y - Center.Y, End.X - Center.X);
                double s = Direction * (a1 - A0);
                while (s <= 0) s += 2 * Math.PI;
                while (s > 2 * Math.PI) s -= 2 * Math.PI;
                return s;
            }
        }
        internal override double T1 => Sweep;
        /// <summary>Exact arc length (radius times sweep) rather than the sampled chord sum.</summary>
        public override double GetLength() => GetRadius() * Sweep;
        internal override (double x, double y, double z) At(double t)
        {
            double r = GetRadius();
            double a = A0 + Direction * t;
            return (Center.X + r * Math.Cos(a), Center.Y + r * Math.Sin(a), Center.Z);
        }
    }

    public partial class SketchEllipse : SketchSegment, ISketchEllipse
    {
        internal readonly SketchPoint Center, Major, Minor, Start, End;
        internal readonly int Direction;

        internal SketchEllipse(SketchObject owner, SketchPoint center, SketchPoint major, SketchPoint minor,
            SketchPoint start, SketchPoint end, int direction)
            : base(owner, 2, "Ellipse")
        {
            Center = center; Major = major; Minor = minor; Start = start; End = end;
            Direction = direction < 0 ? -1 : 1;
            // The host also puts points at the far ends of both axes.
            MajorOpposite = new SketchPoint(owner, 2 * center.X - major.X, 2 * center.Y - major.Y, 2 * center.Z - major.Z);
            MinorOpposite = new SketchPoint(owner, 2 * center.X - minor.X, 2 * center.Y - minor.Y, 2 * center.Z - minor.Z);
        }

        /// <summary>The axis end points mirrored through the centre from Major and Minor.</summary>
        internal readonly SketchPoint MajorOpposite, MinorOpposite;

        public object GetCenterPoint2() => Center;
        public object GetMajorPoint2() => Major;
        public object GetMinorPoint2() => Minor;
        public object GetStartPoint2() => Start;
        public object GetEndPoint2() => End;
        public int GetRotationDir() => Direction;

        internal override IEnumerable<SketchPoint> OwnPoints
        {
            get
            {
                var pts = new List<SketchPoint> { Center, Major, Minor, MajorOpposite, MinorOpposite };
                if (!pts.Contains(Start)) pts.Add(Start);
                if (!pts.Contains(End)) pts.Add(End);
                return pts;
            }
        }
        internal override bool Closed => ReferenceEquals(Start, End);
        private (double x, double y) U => (Major.X - Center.X, Major.Y - Center.Y);
        private (double x, double y) V
        {
            get
            {
                var u = U;
                double a = Math.Sqrt(u.x * u.x + u.y * u.y);
                double b = Geo.Dist(Center.P, Minor.P);
                return a == 0 ? (0, b) : (-u.y / a * b, u.x / a * b);
            }
        }
        private double ParamOf(SketchPoint p)
        {
            var u = U; var v = V;
            double dx = p.X - Center.X, dy = p.Y - Center.Y;
            double c = (dx * u.x + dy * u.y) / (u.x * u.x + u.y * u.y);
            double s = (dx * v.x + dy * v.y) / (v.x * v.x + v.y * v.y);
            return Math.Atan2(s, c);
        }
        internal override double T0 => Closed ? 0 : ParamOf(Start);
        internal override double T1
        {
            get
            {
                if (Closed) return 2 * Math.PI;
                double s = Direction * (ParamOf(End) - ParamOf(Start));
                while (s <= 0) s += 2 * Math.PI;
                return T0 + s;
            }
        }
        internal override (double x, double y, double z) At(double t)
        {
            var u = U; var v = V;
            double a = Closed ? t : T0 + Direction * (t - T0);
            return (Center.X + u.x * Math.Cos(a) + v.x * Math.Sin(a),
                    Center.Y + u.y * Math.Cos(a) + v.y * Math.Sin(a), Center.Z);
        }
    }

    public partial class SketchSpline : SketchSegment, ISketchSpline
    {
        internal readonly List<SketchPoint> Points;
        internal readonly bool Periodic;

        internal SketchSpline(SketchObject owner, List<SketchPoint> points, bool periodic)
            : base(owner, 3, "Spline")
        {
            Points = points; Periodic = periodic;
        }

        /// <summary>The spline's through points.</summary>
        public object GetPoints2() => Points.Cast<object>().ToArray();

        internal override IEnumerable<SketchPoint> OwnPoints => Points;
        internal override bool Closed => Periodic;
        internal override double T1 => Math.Max(1, Points.Count - (Periodic ? 0 : 1));
        internal override (double x, double y, double z) At(double t)
        {
            // Piecewise Catmull-Rom through the stored points.
            int n = Points.Count;
            if (n == 0) return (0, 0, 0);
            if (n == 1) return Points[0].P;
            int i = Math.Min((int)Math.Floor(t), (int)T1 - 1);
            if (i < 0) i = 0;
            double f = t - i;
            (double x, double y, double z) P(int k)
            {
                if (Periodic) return Points[((k % n) + n) % n].P;
                return Points[Math.Max(0, Math.Min(n - 1, k))].P;
            }
            var p0 = P(i - 1); var p1 = P(i); var p2 = P(i + 1); var p3 = P(i + 2);
            double C(double a, double b, double c, double d)
                => 0.5 * (2 * b + (-a + c) * f + (2 * a - 5 * b + 4 * c - d) * f * f + (-a + 3 * b - 3 * c + d) * f * f * f);
            return (C(p0.x, p1.x, p2.x, p3.x), C(p0.y, p1.y, p2.y, p3.y), C(p0.z, p1.z, p2.z, p3.z));
        }
    }

    public partial class SketchParabola : SketchSegment, ISketchParabola
    {
        internal readonly SketchPoint Focal, Apex, Start, End;

        internal SketchParabola(SketchObject owner, SketchPoint focal, SketchPoint apex, SketchPoint start, SketchPoint end)
            : base(owner, 5, "Parabola")
        {
            Focal = focal; Apex = apex; Start = start; End = end;
        }

        public object GetFocalPoint2() => Focal;
        public object GetApexPoint2() => Apex;
        public object GetStartPoint2() => Start;
        public object GetEndPoint2() => End;

        internal override IEnumerable<SketchPoint> OwnPoints => new[] { Focal, Apex, Start, End };
        // Local frame: apex at origin, axis towards the focus; y = x^2 / (4f).
        private (double ax, double ay, double px, double py, double f) Frame()
        {
            double f = Geo.Dist(Apex.P, Focal.P);
            double ax = f == 0 ? 1 : (Focal.X - Apex.X) / f, ay = f == 0 ? 0 : (Focal.Y - Apex.Y) / f;
            return (ax, ay, -ay, ax, f);
        }
        private double LocalX(SketchPoint p)
        {
            var fr = Frame();
            return (p.X - Apex.X) * fr.px + (p.Y - Apex.Y) * fr.py;
        }
        internal override double T0 => LocalX(Start);
        internal override double T1 => LocalX(End);
        internal override (double x, double y, double z) At(double t)
        {
            var fr = Frame();
            double h = fr.f == 0 ? 0 : t * t / (4 * fr.f);
            return (Apex.X + t * fr.px + h * fr.ax, Apex.Y + t * fr.py + h * fr.ay, Apex.Z);
        }
    }

    public partial class SketchText : SketchSegment, ISketchText
    {
        private string _text;
        private TextFormat _format = new TextFormat();
        internal readonly SketchPoint Anchor;

        internal SketchText(SketchObject owner, SketchPoint anchor, string text) : base(owner, 4, "Sketch Text")
        {
            Anchor = anchor;
            _text = text;
        }

        public string Text { get => _text; set { Doc.NoteEdit(); _text = value; } }
        public object GetTextFormat() => _format.Copy();
        public bool SetTextFormat(bool UseDoc, object TextFormat)
        {
            if (!(TextFormat is TextFormat tf)) return false;
            Doc.NoteEdit();
            _format = UseDoc ? new TextFormat() : tf.Copy();
            return true;
        }
        internal override IEnumerable<SketchPoint> OwnPoints => Enumerable.Empty<SketchPoint>();
    }

    public partial class TextFormat : ITextFormat
    {
        public double CharHeight { get; set; } = 0.005;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public string TypeFaceName { get; set; } = "Century Gothic";
        internal TextFormat Copy() => (TextFormat)MemberwiseClone();
    }

    public partial class SketchRelation : ISketchRelation
    {
        internal readonly SketchObject OwnerSketch;
        internal readonly long PersistId;
        internal readonly int Type;
        internal readonly object[] Entities;
        private bool _suppressed;

        internal SketchRelation(SketchObject owner, int type, object[] entities)
        {
            OwnerSketch = owner;
            PersistId = owner.Doc.NextPersistId();
            Type = type;
            Entities = entities;
        }

        /// <summary>swConstraintType_e value of the relation.</summary>
        public int GetRelationType() => Type;
        public object GetEntities() => Entities.ToArray();
        /// <summary>The relation's defining sketch geometry; sketch text is not among it.</summary>
        public object GetDefinitionEntities2() => Entities.Where(e => !(e is SketchText)).ToArray();
        public object GetEntitiesType() => Entities.Select(EntityType).ToArray();
        public bool Suppressed { get => _suppressed; set { OwnerSketch.Doc.NoteEdit(); _suppressed = value; } }

        internal static int EntityType(object e)
        {
            switch (e)
            {
                case SketchPoint _: return 1;
                case SketchLine _: return 2;
                case SketchArc _: return 3;
                case SketchEllipse _: return 4;
                case SketchSpline _: return 5;
                case SketchParabola _: return 6;
                default: return 0;
            }
        }
    }

    public partial class SketchRelationManager : ISketchRelationManager
    {
        private readonly SketchObject _sketch;
        internal SketchRelationManager(SketchObject sketch) { _sketch = sketch; }

        /// <summary>All relations of the sketch (every filter reads the full list in the stand-in).</summary>
        public object GetRelations(int Filter)
        {
            var rels = _sketch.Relations.Cast<object>().ToArray();
            return rels.Length == 0 ? null : rels;
        }

        /// <summary>
        /// Filter is ignored, so this always counts every relation of the sketch, where the host
        /// counts only relations of the kind the filter selects.
        /// </summary>
        public int GetRelationsCount(int Filter) => _sketch.Relations.Count;

        public SketchRelation AddRelation(object Entities, int RelationType)
        {
            if (!(Entities is object[] ents) || ents.Length == 0) return null;
            _sketch.Doc.NoteEdit();
            var rel = new SketchRelation(_sketch, RelationType, ents);
            _sketch.AddWithEffect(rel);
            return rel;
        }
    }

    /// <summary>A sketch; it is also the feature that holds it, as on the host.</summary>
    public partial class SketchObject : Feature, Sketch
    {
        internal readonly List<SketchSegment> Segments = new List<SketchSegment>();
        internal readonly List<SketchPoint> LoosePoints = new List<SketchPoint>();
        internal readonly List<SketchRelation> Relations = new List<SketchRelation>();
        internal readonly List<DisplayDimension> Dimensions = new List<DisplayDimension>();
        internal readonly List<PatternRecord> Patterns = new List<PatternRecord>();
        internal readonly double[] SketchToModelData;
        private readonly Dictionary<string, int> _nameCounters = new Dictionary<string, int>();
        private int _serial;

        internal SketchObject(ModelDoc2 doc, string name, double[] sketchToModel, string typeName = "ProfileFeature")
            : base(doc, name, typeName)
        {
            SketchToModelData = sketchToModel;
            RelationManager = new SketchRelationManager(this);
        }

        internal int NextSerial() => ++_serial;
        internal int NextNameIndex(string baseName)
        {
            _nameCounters.TryGetValue(baseName, out int n);
            _nameCounters[baseName] = ++n;
            return n;
        }

        /// <summary>The name of the sketch's next dimension, as "D{n}@{sketch}".</summary>
        internal string NextDimensionName() => "D" + NextNameIndex("D@dim") + "@" + Name;

        public SketchRelationManager RelationManager { get; }

        public object GetSketchSegments()
        {
            var segs = Segments.Cast<object>().ToArray();
            return segs.Length == 0 ? null : segs;
        }

        public int GetSketchSegmentCount() => Segments.Count;

        /// <summary>Every point of the sketch: the segments' points, then the loose points.</summary>
        public object GetSketchPoints2()
        {
            var pts = AllPoints().Cast<object>().ToArray();
            return pts.Length == 0 ? null : pts;
        }

        internal List<SketchPoint> AllPoints()
        {
            var pts = new List<SketchPoint>();
            foreach (var s in Segments)
                foreach (var p in s.OwnPoints)
                    if (!pts.Contains(p)) pts.Add(p);
            foreach (var p in LoosePoints)
                if (!pts.Contains(p)) pts.Add(p);
            return pts;
        }

        /// <summary>
        /// Always false here, whereas the host returns true for a 3D sketch.
        /// </summary>
        public bool Is3D() => false;

        /// <summary>Maps model coordinates into the sketch.</summary>
        public MathTransform ModelToSketchTransform
            => (MathTransform)new MathTransform(SketchToModelData).Inverse();

        public override object GetSpecificFeature2() => this;

        public override object GetFirstDisplayDimension() => Dimensions.FirstOrDefault();

        public override object GetNextDisplayDimension(object Cursor)
        {
            int i = Dimensions.IndexOf(Cursor as DisplayDimension);
            return i >= 0 && i + 1 < Dimensions.Count ? Dimensions[i + 1] : null;
        }

        /// <summary>
        /// Degrees of freedom left by the entities after the relations and driving dimensions, as
        /// a plain count (no solver): above zero under constrained, zero fully, below zero over.
        /// </summary>
        public int GetConstrainedStatus()
        {
            if (HasNoSolution) return (int)swconst.swConstrainedStatus_e.swNoSolution;
            if (Relations.Any(r => r.OverDefining && !r.Suppressed) || Dimensions.Any(d => d.OverDefining && !d.IsDriven()))
                return (int)swconst.swConstrainedStatus_e.swOverConstrained;
            int dof = AllPoints().Count * 2;
            foreach (var s in Segments)
                if (s is SketchArc a && a.Closed) dof += 0; // centre + rim point already counted
            foreach (var r in Relations)
            {
                if (r.Suppressed) continue;
                dof -= RelationDof(r);
            }
            foreach (var d in Dimensions)
                if (d.Dim.DrivenState != (int)swconst.swDimensionDrivenState_e.swDimensionDriven) dof -= 1;
            if (dof > 0) return (int)swconst.swConstrainedStatus_e.swUnderConstrained;
            if (dof == 0) return (int)swconst.swConstrainedStatus_e.swFullyConstrained;
            return (int)swconst.swConstrainedStatus_e.swOverConstrained;
        }

        private static int RelationDof(SketchRelation r)
        {
            switch ((swconst.swConstraintType_e)r.Type)
            {
                case swconst.swConstraintType_e.swConstraintType_FIXED:
                    return r.Entities.Sum(e => e is SketchPoint ? 2 : ((SketchSegment)e).OwnPoints.Count() * 2);
                case swconst.swConstraintType_e.swConstraintType_COINCIDENT:
                    return r.Entities.All(e => e is SketchPoint) ? 2 * (r.Entities.Length - 1) : 1;
                case swconst.swConstraintType_e.swConstraintType_CONCENTRIC:
                    return 2;
                case swconst.swConstraintType_e.swConstraintType_SYMMETRIC:
                case swconst.swConstraintType_e.swConstraintType_ATMIDDLE:
                    return 2;
                case swconst.swConstraintType_e.swConstraintType_HORIZONTAL:
                case swconst.swConstraintType_e.swConstraintType_VERTICAL:
                    return Math.Max(1, r.Entities.Length - (r.Entities.All(e => e is SketchPoint) ? 1 : 0));
                default:
                    return Math.Max(1, r.Entities.Length - 1);
            }
        }

        internal object SaveState() => new object[]
        {
            Segments.ToList(), LoosePoints.ToList(), Relations.ToList(), Dimensions.ToList(), Patterns.ToList()
        };

        internal void RestoreState(object state)
        {
            var s = (object[])state;
            Segments.Clear(); Segments.AddRange((List<SketchSegment>)s[0]);
            LoosePoints.Clear(); LoosePoints.AddRange((List<SketchPoint>)s[1]);
            Relations.Clear(); Relations.AddRange((List<SketchRelation>)s[2]);
            Dimensions.Clear(); Dimensions.AddRange((List<DisplayDimension>)s[3]);
            Patterns.Clear(); Patterns.AddRange((List<PatternRecord>)s[4]);
        }

        internal IEnumerable<object> StatefulObjects()
        {
            foreach (var p in AllPoints()) yield return p;
            foreach (var s in Segments) yield return s;
            foreach (var r in Relations) yield return r;
            foreach (var d in Dimensions) yield return d;
        }
    }

    /// <summary>One circular or linear step-and-repeat: seeds and the copies made of them.</summary>
    internal class PatternRecord
    {
        public List<SketchSegment> Seeds = new List<SketchSegment>();
        public List<object> Copies = new List<object>();
        /// <summary>The centre point of a circular pattern (null for a linear one).</summary>
        public SketchPoint Center;
    }

    /// <summary>Small geometry helpers of the stand-in.</summary>
    internal static class Geo
    {
        public static double Dist((double x, double y, double z) a, (double x, double y, double z) b)
        {
            double dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static (double x, double y, double z) Lerp((double x, double y, double z) a, (double x, double y, double z) b, double f)
            => (a.x + (b.x - a.x) * f, a.y + (b.y - a.y) * f, a.z + (b.z - a.z) * f);

        public static (double x, double y, double z) Rotate((double x, double y, double z) p, double cx, double cy, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            double dx = p.x - cx, dy = p.y - cy;
            return (cx + dx * c - dy * s, cy + dx * s + dy * c, p.z);
        }
    }
}
