// Stand-in for the CAD host's interop API (not the real host): the sketch manager, which opens and
// closes sketches and creates entities, patterns and offsets in the active sketch of the in-memory
// part document.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public partial class SketchManager : ISketchManager
    {
        private readonly ModelDoc2 _doc;
        private const double MergeTolerance = 1e-8;

        internal SketchManager(ModelDoc2 doc) { _doc = doc; }

        /// <summary>The sketch being edited, or null outside sketch mode.</summary>
        public Sketch ActiveSketch => _doc.ActiveSketchInternal;

        /// <summary>When true, entities are added directly (no snapping to existing points).</summary>
        public bool AddToDB { get; set; }
        public bool DisplayWhenAdded { get; set; } = true;

        /// <summary>
        /// Toggles sketch mode: outside a sketch it opens a new sketch on the selected plane (or
        /// re-opens a selected sketch; the Front plane when nothing fitting is selected), inside
        /// a sketch it closes the sketch.
        /// </summary>
        public void InsertSketch(bool UpdateEditRebuild)
        {
            // UpdateEditRebuild is ignored in this stub, so closing a sketch never rebuilds the
            // part, whereas the host rebuilds on exit when it is true.
            if (_doc.ActiveSketchInternal != null)
            {
                _doc.ActiveSketchInternal = null;
                _doc.Selection.Clear();
                return;
            }
            var selected = _doc.Selection.Items.Select(i => i.Obj).OfType<Feature>().FirstOrDefault();
            if (selected is SketchObject existing)
            {
                _doc.ActiveSketchInternal = existing;
            }
            else
            {
                double[] frame = (selected as Feature)?.PlaneFrame ?? _doc.FrontPlane.PlaneFrame;
                var sketch = new SketchObject(_doc, "Sketch" + _doc.NextFeatureIndex("Sketch"), frame);
                _doc.Features.Add(sketch);
                _doc.ActiveSketchInternal = sketch;
            }
            _doc.Selection.Clear();
        }

        // ---- point helpers ----

        private SketchObject Need() => _doc.ActiveSketchInternal;

        private SketchPoint Pt(SketchObject s, double x, double y, double z, bool mayMerge = true)
        {
            if (mayMerge && !AddToDB)
            {
                // Segment end points merge with earlier segments' points, not with loose points.
                foreach (var p in s.Segments.SelectMany(seg => seg.OwnPoints))
                    if (Math.Abs(p.X - x) < MergeTolerance && Math.Abs(p.Y - y) < MergeTolerance
                        && Math.Abs(p.Z - z) < MergeTolerance)
                        return p;
            }
            return new SketchPoint(s, x, y, z);
        }

        private T Add<T>(SketchObject s, T seg) where T : SketchSegment
        {
            _doc.NoteEdit();
            s.Segments.Add(seg);
            return seg;
        }

        // ---- entity creation ----

        public SketchPoint CreatePoint(double X, double Y, double Z)
        {
            var s = Need();
            if (s == null) return null;
            _doc.NoteEdit();
            var p = new SketchPoint(s, X, Y, Z);
            s.LoosePoints.Add(p);
            return p;
        }

        public SketchSegment CreateLine(double X1, double Y1, double Z1, double X2, double Y2, double Z2)
        {
            var s = Need();
            if (s == null) return null;
            if (Math.Abs(X1 - X2) < MergeTolerance && Math.Abs(Y1 - Y2) < MergeTolerance && Math.Abs(Z1 - Z2) < MergeTolerance)
                return null;
            var line = Add(s, new SketchLine(s, Pt(s, X1, Y1, Z1), Pt(s, X2, Y2, Z2)));
            // Drawn (not added to the database directly), an axis-aligned line gets the host's
            // automatic horizontal or vertical relation.
            bool h = Math.Abs(Y1 - Y2) < MergeTolerance, v = Math.Abs(X1 - X2) < MergeTolerance;
            if (!AddToDB && (h || v))
                s.Relations.Add(new SketchRelation(s, (int)(h ? swConstraintType_e.swConstraintType_HORIZONTAL : swConstraintType_e.swConstraintType_VERTICAL), new object[] { line }));
            return line;
        }

        /// <summary>A line created as construction geometry.</summary>
        public SketchSegment CreateCenterLine(double X1, double Y1, double Z1, double X2, double Y2, double Z2)
        {
            var seg = CreateLine(X1, Y1, Z1, X2, Y2, Z2);
            if (seg != null) seg.ConstructionGeometry = true;
            return seg;
        }

        /// <summary>Arc about (Xc, Yc) from point 1 to point 2; Direction 1 counterclockwise, -1 clockwise.</summary>
        public SketchSegment CreateArc(double Xc, double Yc, double Zc, double X1, double Y1, double Z1,
            double X2, double Y2, double Z2, short Direction)
        {
            var s = Need();
            if (s == null) return null;
            var center = Pt(s, Xc, Yc, Zc);
            var start = Pt(s, X1, Y1, Z1);
            var end = Math.Abs(X1 - X2) < MergeTolerance && Math.Abs(Y1 - Y2) < MergeTolerance ? start : Pt(s, X2, Y2, Z2);
            return Add(s, new SketchArc(s, center, start, end, Direction));
        }

        /// <summary>Circle about (XC, YC) through (Xp, Yp).</summary>
        public SketchSegment CreateCircle(double XC, double YC, double Zc, double Xp, double Yp, double Zp)
        {
            var s = Need();
            if (s == null) return null;
            double r = Math.Sqrt((Xp - XC) * (Xp - XC) + (Yp - YC) * (Yp - YC));
            if (r < MergeTolerance) return null;
            var rim = new SketchPoint(s, Xp, Yp, Zp);
            return Add(s, new SketchArc(s, Pt(s, XC, YC, Zc), rim, rim, 1));
        }

        public SketchSegment CreateCircleByRadius(double Xc, double Yc, double Zc, double Radius)
            => Radius <= 0 ? null : CreateCircle(Xc, Yc, Zc, Xc + Radius, Yc, Zc);

        public SketchSegment CreateEllipse(double XCenter, double YCenter, double ZCenter,
            double XMajor, double YMajor, double ZMajor, double XMinor, double YMinor, double ZMinor)
        {
            var s = Need();
            if (s == null) return null;
            var major = new SketchPoint(s, XMajor, YMajor, ZMajor);
            return Add(s, new SketchEllipse(s, Pt(s, XCenter, YCenter, ZCenter), major,
                new SketchPoint(s, XMinor, YMinor, ZMinor), major, major, 1));
        }

        public SketchSegment CreateEllipticalArc(double XCenter, double YCenter, double ZCenter,
            double XMajor, double YMajor, double ZMajor, double XMinor, double YMinor, double ZMinor,
            double XStart, double YStart, double ZStart, double XEnd, double YEnd, double ZEnd, short Direction)
        {
            var s = Need();
            if (s == null) return null;
            return Add(s, new SketchEllipse(s, Pt(s, XCenter, YCenter, ZCenter),
                new SketchPoint(s, XMajor, YMajor, ZMajor), new SketchPoint(s, XMinor, YMinor, ZMinor),
                Pt(s, XStart, YStart, ZStart), Pt(s, XEnd, YEnd, ZEnd), Direction));
        }

        public SketchSegment CreateParabola(double XFocal, double YFocal, double ZFocal, double XApex, double YApex, double ZApex,
            double XStart, double YStart, double ZStart, double XEnd, double YEnd, double ZEnd)
        {
            var s = Need();
            if (s == null) return null;
            return Add(s, new SketchParabola(s, new SketchPoint(s, XFocal, YFocal, ZFocal),
                new SketchPoint(s, XApex, YApex, ZApex), Pt(s, XStart, YStart, ZStart), Pt(s, XEnd, YEnd, ZEnd)));
        }

        /// <summary>Spline through points given as a flat x, y, z array.</summary>
        public SketchSegment CreateSpline(object PointData) => CreateSpline2(PointData, false);

        public SketchSegment CreateSpline2(object PointData, bool SimulateNaturalEnds)
        {
            var s = Need();
            if (s == null) return null;
            // SimulateNaturalEnds has no effect in this stub, whereas the host uses it to give the
            // spline natural end conditions.
            double[] d = PointData as double[] ?? (PointData as Array)?.Cast<object>().Select(Convert.ToDouble).ToArray();
            if (d == null || d.Length < 6) return null;
            var pts = new List<SketchPoint>();
            for (int i = 0; i + 2 < d.Length; i += 3)
            {
                bool endPoint = i == 0 || i + 3 >= d.Length;
                pts.Add(endPoint ? Pt(s, d[i], d[i + 1], d[i + 2]) : new SketchPoint(s, d[i], d[i + 1], d[i + 2]));
            }
            bool periodic = pts.Count > 2 && ReferenceEquals(pts[0], pts[pts.Count - 1]);
            if (periodic) pts.RemoveAt(pts.Count - 1);
            return Add(s, new SketchSpline(s, pts, periodic));
        }

        /// <summary>Four lines with horizontal and vertical relations; returns the lines.</summary>
        public object CreateCornerRectangle(double X1, double Y1, double Z1, double X2, double Y2, double Z2)
        {
            var s = Need();
            if (s == null || Math.Abs(X1 - X2) < MergeTolerance || Math.Abs(Y1 - Y2) < MergeTolerance) return null;
            _doc.NoteEdit();
            var c = new[]
            {
                Pt(s, X1, Y1, Z1), Pt(s, X2, Y1, Z1), Pt(s, X2, Y2, Z1), Pt(s, X1, Y2, Z1)
            };
            var lines = new object[4];
            for (int i = 0; i < 4; i++)
            {
                var line = Add(s, new SketchLine(s, c[i], c[(i + 1) % 4]));
                lines[i] = line;
                int type = i % 2 == 0 ? (int)swConstraintType_e.swConstraintType_HORIZONTAL : (int)swConstraintType_e.swConstraintType_VERTICAL;
                s.Relations.Add(new SketchRelation(s, type, new object[] { line }));
            }
            return lines;
        }

        /// <summary>Regular polygon: its lines, then the construction circle through the vertices.</summary>
        public object CreatePolygon(double XCenter, double YCenter, double ZCenter, double XEdge, double YEdge, double ZEdge,
            int Sides, bool Inscribed)
        {
            var s = Need();
            if (s == null || Sides < 3) return null;
            double r = Math.Sqrt((XEdge - XCenter) * (XEdge - XCenter) + (YEdge - YCenter) * (YEdge - YCenter));
            if (r < MergeTolerance) return null;
            _doc.NoteEdit();
            double a0 = Math.Atan2(YEdge - YCenter, XEdge - XCenter);
            if (!Inscribed)
            {
                // The given point is an edge midpoint: the vertices lie further out.
                r /= Math.Cos(Math.PI / Sides);
                a0 -= Math.PI / Sides;
            }
            var v = new SketchPoint[Sides];
            for (int i = 0; i < Sides; i++)
            {
                double a = a0 + 2 * Math.PI * i / Sides;
                v[i] = Pt(s, XCenter + r * Math.Cos(a), YCenter + r * Math.Sin(a), ZCenter);
            }
            var result = new List<object>();
            for (int i = 0; i < Sides; i++)
                result.Add(Add(s, new SketchLine(s, v[i], v[(i + 1) % Sides])));
            var circle = Add(s, new SketchArc(s, Pt(s, XCenter, YCenter, ZCenter), v[0], v[0], 1));
            circle.ConstructionGeometry = true;
            result.Add(circle);
            return result.ToArray();
        }

        // ---- copies: patterns and offsets ----

        private static (double x, double y) RefPos(object e)
        {
            switch (e)
            {
                case SketchPoint p: return (p.X, p.Y);
                case SketchLine l: return ((l.Start.X + l.End.X) / 2, (l.Start.Y + l.End.Y) / 2);
                case SketchArc a: return (a.Center.X, a.Center.Y);
                case SketchEllipse el: return (el.Center.X, el.Center.Y);
                case SketchSpline sp: return (sp.Points[0].X, sp.Points[0].Y);
                case SketchParabola pa: return (pa.Apex.X, pa.Apex.Y);
                default: return (0, 0);
            }
        }

        /// <summary>A copy of a segment with every point mapped through <paramref name="map"/>.</summary>
        private SketchSegment Copy(SketchObject s, SketchSegment seg, Func<(double x, double y, double z), (double x, double y, double z)> map)
        {
            var made = new Dictionary<SketchPoint, SketchPoint>();
            SketchPoint M(SketchPoint p)
            {
                if (!made.TryGetValue(p, out var q))
                {
                    var m = map(p.P);
                    made[p] = q = new SketchPoint(s, m.x, m.y, m.z);
                }
                return q;
            }
            SketchSegment copy;
            switch (seg)
            {
                case SketchLine l: copy = new SketchLine(s, M(l.Start), M(l.End)); break;
                case SketchArc a: copy = new SketchArc(s, M(a.Center), M(a.Start), M(a.End), a.Direction); break;
                case SketchEllipse e: copy = new SketchEllipse(s, M(e.Center), M(e.Major), M(e.Minor), M(e.Start), M(e.End), e.Direction); break;
                case SketchSpline sp: copy = new SketchSpline(s, sp.Points.Select(M).ToList(), sp.Periodic); break;
                case SketchParabola pa: copy = new SketchParabola(s, M(pa.Focal), M(pa.Apex), M(pa.Start), M(pa.End)); break;
                case SketchText t:
                    var text = new SketchText(s, M(t.Anchor), t.Text);
                    text.SetTextFormat(false, t.GetTextFormat());
                    copy = text;
                    break;
                default: return null;
            }
            copy.ConstructionGeometry = seg.ConstructionGeometry;
            copy.Style = seg.Style;
            s.Segments.Add(copy);
            return copy;
        }

        private List<SketchSegment> SelectedSegments()
            => _doc.Selection.Items.Select(i => i.Obj).OfType<SketchSegment>().Distinct().ToList();

        private PatternRecord MakePattern(SketchObject s, List<SketchSegment> seeds, int count,
            Func<int, Func<(double x, double y, double z), (double x, double y, double z)>> mapFor)
        {
            var rec = new PatternRecord { Seeds = seeds };
            for (int k = 1; k < count; k++)
            {
                var map = mapFor(k);
                if (map == null) continue;
                foreach (var seed in seeds)
                {
                    var copy = Copy(s, seed, map);
                    if (copy == null) continue;
                    rec.Copies.Add(copy);
                    // The host ties no spline copy back to its seed.
                    if (seed is SketchSpline) continue;
                    s.Relations.Add(new SketchRelation(s, (int)swConstraintType_e.swConstraintType_PATTERNED, new object[] { seed, copy }));
                }
            }
            s.Patterns.Add(rec);
            return rec;
        }

        /// <summary>
        /// Copies the selected segments around a centre lying ArcRadius away from the first
        /// selection's position in the direction ArcAngle; PatternNum counts the seed.
        /// </summary>
        public bool CreateCircularSketchStepAndRepeat(double ArcRadius, double ArcAngle, int PatternNum, double PatternSpacing,
            bool PatternRotate, string DeleteInstances, bool RadiusDim, bool AngleDim, bool CreateNumOfInstancesDim)
        {
            // DeleteInstances, RadiusDim, AngleDim and CreateNumOfInstancesDim are ignored here:
            // every instance is made and no dimension is added, whereas the host skips the listed
            // instances and adds the requested dimensions.
            var s = Need();
            var seeds = SelectedSegments();
            int n = Math.Abs(PatternNum);
            if (s == null || seeds.Count == 0 || n < 2 || ArcRadius <= 0) return false;
            _doc.NoteEdit();
            CircularCopies(s, seeds, ArcRadius, ArcAngle, n, PatternSpacing, PatternRotate);
            return true;
        }

        private void CircularCopies(SketchObject s, List<SketchSegment> seeds, double r, double angle, int n, double spacing, bool rotate)
        {
            var pos = RefPos(seeds[0]);
            double cx = pos.x + r * Math.Cos(angle), cy = pos.y + r * Math.Sin(angle);
            var rec = MakePattern(s, seeds, n, k =>
            {
                double a = k * spacing;
                if (rotate) return p => Geo.Rotate(p, cx, cy, a);
                var moved = Geo.Rotate((pos.x, pos.y, 0), cx, cy, a);
                double dx = moved.x - pos.x, dy = moved.y - pos.y;
                return p => (p.x + dx, p.y + dy, p.z);
            });
            // The host puts a point at the pattern's centre.
            rec.Center = new SketchPoint(s, cx, cy, 0);
            s.LoosePoints.Add(rec.Center);
        }

        /// <summary>
        /// Rebuilds the circular pattern whose seeds are named in InstancesToDelete ("Line1_Arc2_")
        /// with the new count and spacing; a negative PatternNum is read as its size.
        /// </summary>
        public bool EditCircularSketchStepAndRepeat(double ArcRadius, double ArcAngle, int PatternNum, double PatternSpacing,
            bool PatternRotate, string DeleteInstances, bool RadiusDim, bool AngleDim, bool CreateNumOfInstancesDim,
            string InstancesToDelete = "")
        {
            // Here too DeleteInstances and the three dimension flags are ignored, unlike the host,
            // and the pattern to rebuild is found by seed names, falling back to the sketch's last
            // pattern.
            var s = Need();
            if (s == null) return false;
            var names = (InstancesToDelete ?? "").Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            var rec = s.Patterns.LastOrDefault(p => names.Length > 0 && p.Seeds.All(seed => names.Contains(seed.GetName())))
                      ?? s.Patterns.LastOrDefault();
            int n = Math.Abs(PatternNum);
            if (rec == null || n < 2) return false;
            _doc.NoteEdit();
            foreach (var c in rec.Copies)
            {
                s.Segments.Remove((SketchSegment)c);
                s.Relations.RemoveAll(r => r.Entities.Contains(c));
                s.Dimensions.RemoveAll(d => d.Attached.Contains(c));
            }
            s.Patterns.Remove(rec);
            s.LoosePoints.Remove(rec.Center);
            CircularCopies(s, rec.Seeds, ArcRadius, ArcAngle, n, PatternSpacing, PatternRotate);
            return true;
        }

        /// <summary>Copies the selected segments over a NumX by NumY grid (the seed included).</summary>
        public bool CreateLinearSketchStepAndRepeat(int NumX, int NumY, double SpacingX, double SpacingY,
            double AngleX, double AngleY, string DeleteInstances, bool XSpacingDim, bool YSpacingDim,
            bool AngleDim, bool CreateNumOfInstancesDimInXDir, bool CreateNumOfInstancesDimInYDir)
        {
            // DeleteInstances and AngleDim are ignored in this stub, so no instance is skipped and
            // no angle dimension is made, unlike the host.
            var s = Need();
            var seeds = SelectedSegments();
            int nx = Math.Max(1, NumX), ny = Math.Max(1, NumY);
            if (s == null || seeds.Count == 0 || nx * ny < 2) return false;
            _doc.NoteEdit();
            var rec = MakePattern(s, seeds, nx * ny, k =>
            {
                int i = k % nx, j = k / nx;
                double dx = i * SpacingX * Math.Cos(AngleX) + j * SpacingY * Math.Cos(AngleY);
                double dy = i * SpacingX * Math.Sin(AngleX) + j * SpacingY * Math.Sin(AngleY);
                return p => (p.x + dx, p.y + dy, p.z);
            });
            // Copy k of the first seed sits at index (k - 1) * seeds.Count; the first step along
            // X is copy 1 and along Y copy nx.
            if (nx > 1) PatternDims(s, rec, seeds[0], 0, SpacingX, nx, XSpacingDim, CreateNumOfInstancesDimInXDir);
            if (ny > 1) PatternDims(s, rec, seeds[0], (nx - 1) * seeds.Count, SpacingY, ny, YSpacingDim, CreateNumOfInstancesDimInYDir);
            return true;
        }

        /// <summary>
        /// A pattern direction's dimensions: the spacing from the seed to its first copy that way
        /// (linear) and the instance count (a unitless scalar on the seed).
        /// </summary>
        private static void PatternDims(SketchObject s, PatternRecord rec, SketchSegment seed, int copyIndex, double spacing,
            int count, bool spacingDim, bool countDim)
        {
            var pos = RefPos(seed);
            if (spacingDim && copyIndex < rec.Copies.Count)
                s.Dimensions.Add(new DisplayDimension(s, (int)swDimensionType_e.swLinearDimension, Math.Abs(spacing), false,
                    new[] { seed, rec.Copies[copyIndex] }, new[] { pos.x, pos.y + 0.01, 0.0 }, s.NextDimensionName()));
            if (countDim)
                s.Dimensions.Add(new DisplayDimension(s, (int)swDimensionType_e.swScalarDimension, count, false,
                    new object[] { seed }, new[] { pos.x, pos.y - 0.01, 0.0 }, s.NextDimensionName()));
        }

        /// <summary>
        /// Offsets each selected segment by Offset (lines to their left, arcs outwards; a negative
        /// value goes the other way) and links source and copy by an offset relation.
        /// </summary>
        public bool SketchOffset2(double Offset, bool BothDirections, bool Chain, int CapEnds,
            int MakeConstruction, bool AddDimensions)
        {
            // Chain, CapEnds and AddDimensions are ignored here, so no chain is followed, no caps
            // are drawn and no offset dimension is added, whereas the host acts on each of them.
            var s = Need();
            var sources = SelectedSegments();
            if (s == null || sources.Count == 0 || Offset == 0) return false;
            _doc.NoteEdit();
            var dirs = BothDirections ? new[] { 1.0, -1.0 } : new[] { 1.0 };
            bool any = false;
            foreach (var src in sources)
                foreach (double sign in dirs)
                {
                    double d = Offset * sign;
                    SketchSegment copy = null;
                    if (src is SketchLine l)
                    {
                        double len = Geo.Dist(l.Start.P, l.End.P);
                        double nx = -(l.End.Y - l.Start.Y) / len * d, ny = (l.End.X - l.Start.X) / len * d;
                        copy = Copy(s, src, p => (p.x + nx, p.y + ny, p.z));
                    }
                    else if (src is SketchArc a)
                    {
                        double r = a.GetRadius();
                        if (r + d <= 0) continue;
                        double f = (r + d) / r;
                        copy = Copy(s, src, p => (a.Center.X + (p.x - a.Center.X) * f, a.Center.Y + (p.y - a.Center.Y) * f, p.z));
                    }
                    else
                    {
                        continue;
                    }
                    if (copy == null) continue;
                    if (MakeConstruction == 1) copy.ConstructionGeometry = true;
                    s.Relations.Add(new SketchRelation(s, (int)swConstraintType_e.swConstraintType_SKETCHOFFSET, new object[] { src, copy }));
                    any = true;
                }
            return any;
        }
    }
}
