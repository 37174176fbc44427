// Stand-in for the CAD host's interop API (not the real host): the plain direct effect of a
// relation or a driving dimension on the sketch geometry, as a simple host applies it. There is
// no simultaneous solver: the free end is moved, points joined to it by coincident, horizontal or
// vertical relations follow, and the stored relations and dimensions are then checked again. An
// addition that breaks an earlier one (or collapses a line) is kept but marks the sketch over
// defined, and the geometry stays as it was. A relation that only breaks dimension values (the
// relations themselves agree) leaves the sketch without a solution instead.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public partial class SketchRelation
    {
        /// <summary>True when adding the relation over-defined the sketch.</summary>
        internal bool OverDefining;

        /// <summary>True when the relation could only be met by breaking a dimension's value (no solution).</summary>
        internal bool NoSolution;
    }

    public partial class DisplayDimension
    {
        /// <summary>True when the dimension's value could not be met without breaking another.</summary>
        internal bool OverDefining;
    }

    public partial class SketchObject
    {
        private const double Tol = 1e-8;
        private bool _blocked;
        private bool _valuesOnly;

        /// <summary>True when every over-defining item is a relation that only breaks dimension values.</summary>
        internal bool HasNoSolution
            => Relations.Any(r => r.NoSolution && !r.Suppressed)
               && Relations.All(r => !r.OverDefining || r.Suppressed || r.NoSolution)
               && Dimensions.All(d => !d.OverDefining || d.IsDriven());

        /// <summary>Adds a relation and applies its effect; a conflicting one is flagged over-defining.</summary>
        internal void AddWithEffect(SketchRelation rel)
        {
            rel.OverDefining = !TryEffect(() => RelationEffect(rel), () => Relations.Add(rel), true, rel);
            rel.NoSolution = rel.OverDefining && _valuesOnly;
        }

        /// <summary>Moves the geometry so a driving dimension measures <paramref name="value"/>.</summary>
        internal void ApplyDimension(DisplayDimension dd, double value)
        {
            dd.OverDefining = !TryEffect(() => DimensionEffect(dd, value), null, true, dd);
        }

        /// <summary>True when the dimensioned geometry can still change size (the dimension is not redundant).</summary>
        internal bool DimensionIsFree(DisplayDimension dd)
            => TryEffect(() => DimensionEffect(dd, dd.Dim.Si * 1.001 + 1e-5), null, false, dd, false);

        /// <summary>
        /// Runs an effect and checks that everything which held before still holds; the geometry is
        /// put back when it does not (or when <paramref name="keep"/> is false). The effect returns
        /// null when it has none for the item; <paramref name="self"/> must then not hold yet.
        /// </summary>
        private bool TryEffect(Func<bool?> effect, Action afterEffect, bool keep, object self, bool checkSelf = true)
        {
            var before = AllPoints().ToDictionary(p => p, p => p.SaveState());
            var heldBefore = new HashSet<object>(Relations.Where(Holds).Cast<object>()
                .Concat(Dimensions.Where(d => !d.IsDriven() && Holds(d))));
            heldBefore.Remove(self);
            _blocked = false;
            bool? done = effect();
            bool ok = done != false && !_blocked;
            _valuesOnly = false;
            if (done == true && checkSelf) heldBefore.Add(self);
            afterEffect?.Invoke();
            if (ok)
            {
                ok = Segments.OfType<SketchLine>().All(l => Geo.Dist(l.Start.P, l.End.P) > Tol)
                     && Relations.All(r => r.Suppressed || r.OverDefining || !heldBefore.Contains(r) || Holds(r))
                     && Relations.Where(r => r.Type == (int)swConstraintType_e.swConstraintType_FIXED)
                         .SelectMany(r => r.Entities).SelectMany(PointsOf)
                         .All(p => !before.ContainsKey(p) || Geo.Dist(p.P, Pos(before[p])) < Tol);
                _valuesOnly = ok && !Dimensions.All(d => d.IsDriven() || d.OverDefining || !heldBefore.Contains(d) || Holds(d));
                ok = ok && !_valuesOnly;
            }
            if (!ok || !keep)
            {
                foreach (var kv in before) kv.Key.RestoreState(kv.Value);
                return ok;
            }
            // Driven dimensions follow the geometry.
            foreach (var d in Dimensions.Where(d => d.IsDriven()))
            {
                double? m = Measured(d);
                if (m != null) d.Dim.Si = m.Value;
            }
            return true;
        }

        private static (double x, double y, double z) Pos(object state)
        {
            var s = (double[])state;
            return (s[0], s[1], s[2]);
        }

        private static IEnumerable<SketchPoint> PointsOf(object e)
            => e is SketchPoint p ? new[] { p } : e is SketchSegment s ? s.OwnPoints : Enumerable.Empty<SketchPoint>();

        /// <summary>A point that may not move: outside this sketch (the origin), fixed, or coincident with such a point.</summary>
        private bool Pinned(SketchPoint p) => CoincidentGroup(p).Any(q => q.OwnerSketch != this || IsFixed(q));

        private bool IsFixed(SketchPoint p)
            => Relations.Any(r => r.Type == (int)swConstraintType_e.swConstraintType_FIXED && r.Entities.SelectMany(PointsOf).Contains(p));

        private List<SketchPoint> CoincidentGroup(SketchPoint p)
        {
            var group = new List<SketchPoint> { p };
            for (int i = 0; i < group.Count; i++)
                foreach (var r in Relations.Where(r => IsPointCoincidence(r) && r.Entities.Contains(group[i])))
                    foreach (SketchPoint q in r.Entities)
                        if (!group.Contains(q)) group.Add(q);
            return group;
        }

        private static bool IsPointCoincidence(SketchRelation r)
            => r.Type == (int)swConstraintType_e.swConstraintType_COINCIDENT && r.Entities.All(e => e is SketchPoint);

        /// <summary>
        /// Shifts the points by (dx, dy); coincident points follow, and the other end of a
        /// horizontal (vertical) line follows the vertical (horizontal) part of the shift.
        /// </summary>
        private void Move(IEnumerable<SketchPoint> seeds, double dx, double dy)
        {
            var done = new HashSet<SketchPoint>();
            var queue = new Queue<(SketchPoint p, double dx, double dy)>(seeds.Distinct().Select(p => (p, dx, dy)));
            while (queue.Count > 0)
            {
                var (p, mx, my) = queue.Dequeue();
                if (Math.Abs(mx) < 1e-15 && Math.Abs(my) < 1e-15 || !done.Add(p)) continue;
                if (p.OwnerSketch != this || IsFixed(p)) { _blocked = true; continue; }
                p.RestoreState(new[] { p.X + mx, p.Y + my, p.Z });
                foreach (var r in Relations.Where(r => !r.Suppressed && !r.OverDefining && r.Entities.Contains(p) || LineRelationOn(r, p)))
                {
                    bool h = r.Type == (int)swConstraintType_e.swConstraintType_HORIZONTAL;
                    bool v = r.Type == (int)swConstraintType_e.swConstraintType_VERTICAL;
                    if (IsPointCoincidence(r))
                        foreach (SketchPoint q in r.Entities) queue.Enqueue((q, mx, my));
                    else if (h || v)
                        foreach (var q in r.Entities.SelectMany(e => e is SketchLine l ? new[] { l.Start, l.End } : PointsOf(e)))
                            queue.Enqueue((q, h ? 0 : mx, h ? my : 0));
                }
            }
        }

        private bool LineRelationOn(SketchRelation r, SketchPoint p)
            => !r.Suppressed && !r.OverDefining && r.Entities.Any(e => e is SketchLine l && (l.Start == p || l.End == p));

        private void MoveTo(SketchPoint p, (double x, double y, double z) to) => Move(new[] { p }, to.x - p.X, to.y - p.Y);

        /// <summary>Moves <paramref name="b"/> (or <paramref name="a"/> when b is pinned) by the shift that moves b to the target.</summary>
        private bool MoveFree(SketchPoint a, SketchPoint b, double dx, double dy) => MoveFree(new[] { a }, new[] { b }, dx, dy);

        /// <summary>
        /// Shifts the points of <paramref name="b"/>, or those of <paramref name="a"/> the other way
        /// when some point of b is pinned; with both pinned, true only when no shift is needed.
        /// </summary>
        private bool MoveFree(IEnumerable<SketchPoint> a, IEnumerable<SketchPoint> b, double dx, double dy)
        {
            if (!b.Any(Pinned)) Move(b, dx, dy);
            else if (!a.Any(Pinned)) Move(a, -dx, -dy);
            else return Math.Abs(dx) < Tol && Math.Abs(dy) < Tol;
            return true;
        }

        private bool? RelationEffect(SketchRelation r)
        {
            var ents = r.Entities;
            switch ((swConstraintType_e)r.Type)
            {
                case swConstraintType_e.swConstraintType_HORIZONTAL:
                case swConstraintType_e.swConstraintType_VERTICAL:
                {
                    bool h = r.Type == (int)swConstraintType_e.swConstraintType_HORIZONTAL;
                    var pairs = ents.All(e => e is SketchPoint)
                        ? ents.Skip(1).Select(e => ((SketchPoint)ents[0], (SketchPoint)e))
                        : ents.OfType<SketchLine>().Select(l => (l.Start, l.End));
                    return pairs.ToList().All(pr => MoveFree(pr.Item1, pr.Item2,
                        h ? 0 : pr.Item1.X - pr.Item2.X, h ? pr.Item1.Y - pr.Item2.Y : 0));
                }
                case swConstraintType_e.swConstraintType_COINCIDENT:
                    if (!ents.All(e => e is SketchPoint)) return null;
                    var first = (SketchPoint)ents[0];
                    return ents.Skip(1).Cast<SketchPoint>().ToList()
                        .All(q => MoveFree(first, q, first.X - q.X, first.Y - q.Y));
                case swConstraintType_e.swConstraintType_SAMELENGTH:
                    if (ents[0] is SketchLine l0)
                        return ents.Skip(1).OfType<SketchLine>().ToList().All(l => SetLine(l, Geo.Dist(l0.Start.P, l0.End.P), null));
                    if (ents[0] is SketchArc a0)
                        return ents.Skip(1).OfType<SketchArc>().ToList().All(a => SetRadius(a, a0.GetRadius()));
                    return null;
                case swConstraintType_e.swConstraintType_PARALLEL:
                case swConstraintType_e.swConstraintType_PERPENDICULAR:
                {
                    if (!(ents.Length == 2 && ents[0] is SketchLine la && ents[1] is SketchLine lb)) return null;
                    double ang = Math.Atan2(la.End.Y - la.Start.Y, la.End.X - la.Start.X)
                                 + (r.Type == (int)swConstraintType_e.swConstraintType_PERPENDICULAR ? Math.PI / 2 : 0);
                    return SetLine(lb, Geo.Dist(lb.Start.P, lb.End.P), ang);
                }
                case swConstraintType_e.swConstraintType_TANGENT:
                    if (ents.Length != 2 || Holds(r)) return null;
                    return Tangent(ents[0], ents[1]);
            }
            return null;
        }

        /// <summary>
        /// Direct effect of a tangent relation between two circles/arcs (external tangency: the
        /// centres move apart along the centre line to r1 + r2) or a line and a circle/arc (the
        /// circle moves across the line). Null when the two share a point or are other entities.
        /// </summary>
        private bool? Tangent(object e0, object e1)
        {
            if (e0 is SketchArc && e1 is SketchLine) (e0, e1) = (e1, e0);
            if (!(e1 is SketchArc b) || !(e0 is SketchArc || e0 is SketchLine)) return null;
            var seg0 = (SketchSegment)e0;
            if (seg0.OwnPoints.SelectMany(CoincidentGroup).Intersect(b.OwnPoints).Any()) return null;
            double tx, ty;
            if (e0 is SketchArc a)
            {
                double dx = b.Center.X - a.Center.X, dy = b.Center.Y - a.Center.Y, d = Math.Sqrt(dx * dx + dy * dy);
                double ux = d == 0 ? 1 : dx / d, uy = d == 0 ? 0 : dy / d, dist = a.GetRadius() + b.GetRadius();
                tx = a.Center.X + ux * dist - b.Center.X; ty = a.Center.Y + uy * dist - b.Center.Y;
            }
            else
            {
                var l = (SketchLine)e0;
                double lx = l.End.X - l.Start.X, ly = l.End.Y - l.Start.Y, len = Math.Sqrt(lx * lx + ly * ly);
                if (len == 0) return null;
                double nx = -ly / len, ny = lx / len;
                double side = (b.Center.X - l.Start.X) * nx + (b.Center.Y - l.Start.Y) * ny;
                double shift = (side < 0 ? -b.GetRadius() : b.GetRadius()) - side;
                tx = nx * shift; ty = ny * shift;
            }
            return MoveFree(seg0.OwnPoints, b.OwnPoints, tx, ty);
        }

        /// <summary>Gives a line the length and (optionally) the direction, keeping the sense closest to its own.</summary>
        private bool SetLine(SketchLine l, double length, double? angle)
        {
            double dx = l.End.X - l.Start.X, dy = l.End.Y - l.Start.Y, len = Math.Sqrt(dx * dx + dy * dy);
            double ux = len == 0 ? 1 : dx / len, uy = len == 0 ? 0 : dy / len;
            if (angle != null)
            {
                double cx = Math.Cos(angle.Value), cy = Math.Sin(angle.Value);
                double sense = cx * ux + cy * uy < 0 ? -1 : 1;
                ux = sense * cx; uy = sense * cy;
            }
            return MoveFree(l.Start, l.End, l.Start.X + ux * length - l.End.X, l.Start.Y + uy * length - l.End.Y);
        }

        private bool SetRadius(SketchArc a, double radius)
        {
            double r = a.GetRadius();
            if (r == 0 || radius <= 0) return false;
            foreach (var p in new[] { a.Start, a.End }.Distinct().ToList())
            {
                var to = (a.Center.X + (p.X - a.Center.X) * radius / r, a.Center.Y + (p.Y - a.Center.Y) * radius / r, p.Z);
                if (Pinned(p)) return false;
                MoveTo(p, to);
            }
            return true;
        }

        /// <summary>The points a dimension end stands for and the position it is measured from.</summary>
        private static (IEnumerable<SketchPoint> pts, SketchPoint at)? DimEnd(object e)
        {
            switch (e)
            {
                case SketchPoint p: return (new[] { p }, p);
                case SketchArc a: return (a.OwnPoints, a.Center);
                case SketchEllipse el: return (el.OwnPoints, el.Center);
                case SketchLine l: return (l.OwnPoints, l.Start);
                default: return null;
            }
        }

        private bool? DimensionEffect(DisplayDimension dd, double value)
        {
            var ents = dd.Attached;
            var type = (swDimensionType_e)dd.Type2;
            if (ents.Length == 1 && ents[0] is SketchArc arc)
                return SetRadius(arc, type == swDimensionType_e.swDiameterDimension ? value / 2 : value);
            if (type != swDimensionType_e.swLinearDimension && type != swDimensionType_e.swHorLinearDimension
                && type != swDimensionType_e.swVertLinearDimension)
                return null;
            SketchPoint a, b;
            IEnumerable<SketchPoint> bPts, aPts;
            if (ents.Length == 1 && ents[0] is SketchLine line)
            {
                a = line.Start; b = line.End; aPts = new[] { a }; bPts = new[] { b };
            }
            else if (ents.Length == 2 && DimEnd(ents[0]) is var ea && ea != null && DimEnd(ents[1]) is var eb && eb != null
                     && !(type == swDimensionType_e.swLinearDimension && (ents[0] is SketchLine || ents[1] is SketchLine)))
            {
                (aPts, a) = ea.Value; (bPts, b) = eb.Value;
            }
            else
            {
                return null;
            }
            double dx = b.X - a.X, dy = b.Y - a.Y, tx, ty;
            if (type == swDimensionType_e.swHorLinearDimension)
            {
                tx = a.X + (dx < 0 ? -value : value) - b.X; ty = 0;
            }
            else if (type == swDimensionType_e.swVertLinearDimension)
            {
                tx = 0; ty = a.Y + (dy < 0 ? -value : value) - b.Y;
            }
            else
            {
                double d = Math.Sqrt(dx * dx + dy * dy);
                double ux = d == 0 ? 1 : dx / d, uy = d == 0 ? 0 : dy / d;
                tx = a.X + ux * value - b.X; ty = a.Y + uy * value - b.Y;
            }
            return MoveFree(aPts, bPts, tx, ty);
        }

        private static double? Measured(DisplayDimension d) => DimensionMeasure.Measure(d.Attached, d.Type2)?.value;

        private static bool Holds(DisplayDimension d)
        {
            double? m = Measured(d);
            return m == null || Math.Abs(m.Value - d.Dim.Si) < 1e-7;
        }

        private static bool Holds(SketchRelation r)
        {
            var ents = r.Entities;
            bool Same(IEnumerable<double> vals) => vals.Max() - vals.Min() < Tol;
            switch ((swConstraintType_e)r.Type)
            {
                case swConstraintType_e.swConstraintType_HORIZONTAL:
                    return ents.All(e => e is SketchPoint) ? Same(ents.Cast<SketchPoint>().Select(p => p.Y))
                        : ents.OfType<SketchLine>().All(l => Math.Abs(l.Start.Y - l.End.Y) < Tol);
                case swConstraintType_e.swConstraintType_VERTICAL:
                    return ents.All(e => e is SketchPoint) ? Same(ents.Cast<SketchPoint>().Select(p => p.X))
                        : ents.OfType<SketchLine>().All(l => Math.Abs(l.Start.X - l.End.X) < Tol);
                case swConstraintType_e.swConstraintType_COINCIDENT:
                    return !IsPointCoincidence(r) || ents.Cast<SketchPoint>().All(p => Geo.Dist(p.P, ((SketchPoint)ents[0]).P) < Tol);
                case swConstraintType_e.swConstraintType_SAMELENGTH:
                    if (ents.All(e => e is SketchLine)) return Same(ents.Cast<SketchLine>().Select(l => Geo.Dist(l.Start.P, l.End.P)));
                    if (ents.All(e => e is SketchArc)) return Same(ents.Cast<SketchArc>().Select(a => a.GetRadius()));
                    return true;
                case swConstraintType_e.swConstraintType_PARALLEL:
                case swConstraintType_e.swConstraintType_PERPENDICULAR:
                {
                    if (!(ents.Length == 2 && ents[0] is SketchLine la && ents[1] is SketchLine lb)) return true;
                    double ax = la.End.X - la.Start.X, ay = la.End.Y - la.Start.Y, bx = lb.End.X - lb.Start.X, by = lb.End.Y - lb.Start.Y;
                    double n = Math.Sqrt((ax * ax + ay * ay) * (bx * bx + by * by));
                    double v = r.Type == (int)swConstraintType_e.swConstraintType_PARALLEL ? ax * by - ay * bx : ax * bx + ay * by;
                    return n == 0 || Math.Abs(v) / n < 1e-9;
                }
                case swConstraintType_e.swConstraintType_TANGENT:
                {
                    if (ents.Length != 2) return true;
                    var c = ents.OfType<SketchArc>().ToList();
                    if (c.Count == 2)
                    {
                        double d = Geo.Dist(c[0].Center.P, c[1].Center.P), r0 = c[0].GetRadius(), r1 = c[1].GetRadius();
                        return Math.Abs(d - (r0 + r1)) < Tol || Math.Abs(d - Math.Abs(r0 - r1)) < Tol;
                    }
                    if (c.Count == 1 && ents.OfType<SketchLine>().FirstOrDefault() is SketchLine l)
                    {
                        double lx = l.End.X - l.Start.X, ly = l.End.Y - l.Start.Y, len = Math.Sqrt(lx * lx + ly * ly);
                        if (len == 0) return true;
                        double side = ((c[0].Center.X - l.Start.X) * ly - (c[0].Center.Y - l.Start.Y) * lx) / len;
                        return Math.Abs(Math.Abs(side) - c[0].GetRadius()) < Tol;
                    }
                    return true;
                }
            }
            return true;
        }
    }
}
