// Stand-in for the CAD host's interop API (not the real host): sketch dimensions, their display
// objects and annotations. Values are measured from the geometry when the dimension is placed and
// then stored as set; setting a driving value moves the geometry directly (Effects.cs, no solver).
using System;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public partial class Dimension : IDimension
    {
        private readonly DisplayDimension _owner;
        internal double Si;
        internal int Driven = (int)swDimensionDrivenState_e.swDimensionDriving;

        internal Dimension(DisplayDimension owner, double value, string fullName)
        {
            _owner = owner;
            Si = value;
            FullName = fullName;
        }

        /// <summary>Value in SI units (metres, radians).</summary>
        public double SystemValue
        {
            get => Si;
            set
            {
                _owner.Sketch.Doc.NoteEdit();
                // On a radial dimension shown as a diameter the value set is the diameter; the
                // dimension keeps (and reads back) the radius.
                if (_owner.Type2 == (int)swDimensionType_e.swRadialDimension && _owner.Diametric) value /= 2;
                Si = value;
                // A driving dimension moves the geometry to its value.
                if (Driven != (int)swDimensionDrivenState_e.swDimensionDriven) _owner.Sketch.ApplyDimension(_owner, value);
            }
        }

        /// <summary>Value in the document's units (swUnitsLinear / swUnitsAngular).</summary>
        public double Value
        {
            get => Si / UnitFactor();
            set => SystemValue = value * UnitFactor();
        }

                /// <summary>Size of one document unit in SI units.</summary>
        private double UnitFactor()
        {
            var ext = _owner.Sketch.Doc.Extension;
            if (_owner.Type2 == (int)swDimensionType_e.swAngularDimension)
            {
                // swAngleUnit_e: degrees 0, deg-min 1, deg-min-sec 2, radians 3.
                int au = ext.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsAngular, 0);
                return au == 3 ? 1.0 : Math.PI / 180.0;
            }
            // swLengthUnit_e: mm 0, cm 1, m 2, inch 3, foot 4, foot-inch 5.
            switch (ext.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsLinear, 0))
            {
                case 1: return 0.01;
                case 2: return 1.0;
                case 3: return 0.0254;
                case 4: case 5: return 0.3048;
                default: return 0.001;
            }
        }

        /// <summary>
        /// GetSystemValue3 ignores both configuration arguments and returns the single stored SI
        /// value as a double, whereas the real API returns an array holding one value for each
        /// requested configuration.
        /// </summary>
        public double GetSystemValue3(int WhichConfigurations, object Config_names) => Si;
        public int SetSystemValue3(double NewValue, int WhichConfigurations, object Config_names)
        {
            // SetSystemValue3 ignores the configuration arguments and always returns 0, the
            // successful status, while the real call applies the value per the given
            // configurations and reports a failure through a different status code.
            SystemValue = NewValue;
            return 0;
        }

        /// <summary>swDimensionDrivenState_e value.</summary>
        public int DrivenState
        {
            get => Driven;
            set { _owner.Sketch.Doc.NoteEdit(); Driven = value; }
        }

        public string FullName { get; }
        public string Name => FullName.Split('@')[0];
        public string GetNameForSelection() => FullName;
    }

    public partial class DisplayDimension : IDisplayDimension
    {
        internal readonly SketchObject Sketch;
        internal readonly long PersistId;
        internal readonly object[] Attached;
        internal readonly Dimension Dim;
        internal readonly Annotation Anno;
        private readonly int _type;
        private bool _diametric;

        internal DisplayDimension(SketchObject sketch, int type, double value, bool diametric, object[] attached,
            double[] position, string fullName)
        {
            Sketch = sketch;
            PersistId = sketch.Doc.NextPersistId();
            _type = type;
            _diametric = diametric;
            Attached = attached;
            Dim = new Dimension(this, value, fullName);
            Anno = new Annotation(this, position);
        }

        /// <summary>swDimensionType_e value.</summary>
        public int Type2 => _type;

        public bool Diametric
        {
            get => _diametric;
            set { Sketch.Doc.NoteEdit(); _diametric = value; }
        }

        public Dimension GetDimension2(int Index) => Dim;
        public Dimension GetDimension() => Dim;
        public Annotation GetAnnotation() => Anno;
        public bool IsDriven() => Dim.Driven == (int)swDimensionDrivenState_e.swDimensionDriven;

        internal object SaveState() => new object[] { Dim.Si, Dim.Driven, _diametric, Anno.Position.ToArray(), OverDefining };
        internal void RestoreState(object state)
        {
            var s = (object[])state;
            Dim.Si = (double)s[0];
            Dim.Driven = (int)s[1];
            _diametric = (bool)s[2];
            Anno.Position = (double[])s[3];
            OverDefining = (bool)s[4];
        }
    }

    public partial class Annotation : IAnnotation
    {
        private readonly DisplayDimension _owner;
        internal double[] Position;

        internal Annotation(DisplayDimension owner, double[] position)
        {
            _owner = owner;
            Position = position;
        }

        /// <summary>Text position (x, y, z).</summary>
        public object GetPosition() => Position.ToArray();
        public bool SetPosition2(double X, double Y, double Z)
        {
            _owner.Sketch.Doc.NoteEdit();
            Position = new[] { X, Y, Z };
            return true;
        }

        /// <summary>The entities the dimension is attached to, in selection order.</summary>
        public object GetAttachedEntities3() => _owner.Attached.ToArray();
        public object GetAttachedEntities2() => _owner.Attached.ToArray();
        public object GetSpecificAnnotation() => _owner;
    }

    /// <summary>Measures a dimension value from the selected entities.</summary>
    internal static class DimensionMeasure
    {
        public static (int type, double value, bool diametric)? Measure(object[] ents, int type)
        {
            if (ents.Length == 0) return null;
            var dimTypes = (swDimensionType_e)type;
            object a = ents[0], b = ents.Length > 1 ? ents[1] : null;

            switch (dimTypes)
            {
                case swDimensionType_e.swRadialDimension:
                    return a is SketchArc ra ? ((int)dimTypes, ra.GetRadius(), false) : ((int, double, bool)?)null;
                case swDimensionType_e.swDiameterDimension:
                    return a is SketchArc da ? ((int)dimTypes, 2 * da.GetRadius(), true) : ((int, double, bool)?)null;
                case swDimensionType_e.swHorLinearDimension:
                case swDimensionType_e.swVertLinearDimension:
                {
                    var pts = ExtentPoints(a, b);
                    if (pts == null) return null;
                    var (p, q) = pts.Value;
                    double v = dimTypes == swDimensionType_e.swHorLinearDimension ? Math.Abs(q.x - p.x) : Math.Abs(q.y - p.y);
                    return ((int)dimTypes, v, false);
                }
                case swDimensionType_e.swDimensionTypeDiametricLinear:
                case swDimensionType_e.swDimensionTypeRadialLinear:
                {
                    double? d = Distance(a, b);
                    if (d == null) return null;
                    return ((int)dimTypes, dimTypes == swDimensionType_e.swDimensionTypeDiametricLinear ? 2 * d.Value : d.Value, false);
                }
                case swDimensionType_e.swAngularDimension:
                {
                    if (!(a is SketchLine l1) || !(b is SketchLine l2)) return null;
                    return ((int)dimTypes, Angle(l1, l2), false);
                }
            }

            // Chosen from the selection.
            if (b == null)
            {
                if (a is SketchLine l) return ((int)swDimensionType_e.swLinearDimension, Geo.Dist(l.Start.P, l.End.P), false);
                if (a is SketchArc arc)
                    return arc.Closed
                        ? ((int)swDimensionType_e.swDiameterDimension, 2 * arc.GetRadius(), true)
                        : ((int)swDimensionType_e.swRadialDimension, arc.GetRadius(), false);
                return null;
            }
            if (a is SketchLine la && b is SketchLine lb && !Parallel(la, lb))
                return ((int)swDimensionType_e.swAngularDimension, Angle(la, lb), false);
            double? dist = Distance(a, b);
            return dist == null ? ((int, double, bool)?)null : ((int)swDimensionType_e.swLinearDimension, dist.Value, false);
        }

        private static (double x, double y, double z)? Anchor(object e)
        {
            switch (e)
            {
                case SketchPoint p: return p.P;
                case SketchArc a: return a.Center.P;
                case SketchEllipse el: return el.Center.P;
                default: return null;
            }
        }

        private static ((double x, double y, double z), (double x, double y, double z))? ExtentPoints(object a, object b)
        {
            if (b == null)
                return a is SketchLine l ? (l.Start.P, l.End.P) : (((double, double, double), (double, double, double))?)null;
            var p = Anchor(a) ?? (a is SketchLine la ? la.Start.P : ((double, double, double)?)null);
            var q = Anchor(b) ?? (b is SketchLine lb ? lb.Start.P : ((double, double, double)?)null);
            return p != null && q != null ? (p.Value, q.Value) : (((double, double, double), (double, double, double))?)null;
        }

        /// <summary>Point-point, point-line (perpendicular) or parallel line-line distance.</summary>
        private static double? Distance(object a, object b)
        {
            if (b == null) return null;
            if (a is SketchLine && !(b is SketchLine)) (a, b) = (b, a);
            // Two concentric circles or arcs measure the gap between them.
            if (a is SketchArc ca && b is SketchArc cb && Geo.Dist(ca.Center.P, cb.Center.P) < 1e-9)
                return Math.Abs(ca.GetRadius() - cb.GetRadius());
            var pa = Anchor(a);
            var pb = Anchor(b);
            if (pa != null && pb != null) return Geo.Dist(pa.Value, pb.Value);
            if (pa != null && b is SketchLine line) return LineDistance(pa.Value, line);
            if (a is SketchLine l1 && b is SketchLine l2) return LineDistance(l1.Start.P, l2);
            return null;
        }

        private static double LineDistance((double x, double y, double z) p, SketchLine l)
        {
            double dx = l.End.X - l.Start.X, dy = l.End.Y - l.Start.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            return len == 0 ? Geo.Dist(p, l.Start.P) : Math.Abs((p.x - l.Start.X) * dy - (p.y - l.Start.Y) * dx) / len;
        }

        private static bool Parallel(SketchLine a, SketchLine b)
        {
            double ax = a.End.X - a.Start.X, ay = a.End.Y - a.Start.Y, bx = b.End.X - b.Start.X, by = b.End.Y - b.Start.Y;
            return Math.Abs(ax * by - ay * bx) < 1e-9 * Math.Max(1e-12, Math.Sqrt((ax * ax + ay * ay) * (bx * bx + by * by)));
        }

        private static double Angle(SketchLine a, SketchLine b)
        {
            double a1 = Math.Atan2(a.End.Y - a.Start.Y, a.End.X - a.Start.X);
            double a2 = Math.Atan2(b.End.Y - b.Start.Y, b.End.X - b.Start.X);
            double d = Math.Abs(a2 - a1) % Math.PI;
            return d;
        }
    }
}
