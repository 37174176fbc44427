/*
 * Produces shadow preview geometry for a sketch edit by reading solved curves and points from the
 * live sketch through Python under the GIL. It sorts them into GeometryGroups, tessellates
 * circles, arcs and ellipses into point rings, and maps every coordinate from sketch space to
 * model space through SketchToModel. CalculateGeometry runs the solved-geometry pass before the
 * icon pass, so any icon group comes after the curve groups in the returned list. Without a
 * pre-apply snapshot every live curve and point goes into one highlighted group. With a snapshot,
 * only new, highlight-styled, id-less or changed entities are kept, coloured by the actions'
 * highlight styles after apply-cache ids are aliased to document ids. The icon file table and the
 * set of already-warned missing paths are static state shared by all calls.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Fennetec.Addin.SW.Common;
using Fennetec.Addin.SW.Conversion;
using Python.Runtime;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Shadow
{
    // These methods acquire the Python GIL themselves.
    public static class Calculator
    {
        /// <summary>
        /// Compared with the Python class name of each solved curve to choose between a straight
        /// segment and a tessellated ring.
        /// </summary>
        private const string LINE_TYPE = "Line";
        private const string CIRCLE_TYPE = "Circle";
        private const string ARC_TYPE = "Arc";
        private const string ELLIPSE_TYPE = "Ellipse";
        private const string ELLIPTICAL_ARC_TYPE = "EllipticalArc";
        private const string ADD_ENTITY_ACTION = "AddEntityAction";
        private const string REMOVE_ENTITY_ACTION = "RemoveEntityAction";
        private const string MODIFY_ENTITY_ACTION = "ModifyEntityAction";

        // Curve tessellation parameters.
        private const int CurveSegments = 64;
        /// <summary>
        /// Default span of a full circle or ellipse, and the step added when wrapping an elliptical
        /// arc's span into a positive range.
        /// </summary>
        private const double TwoPi = 2 * System.Math.PI;

        /// <summary>
        /// Returns highlighted colour groups, then the unhighlighted group, then the icon group,
        /// each only when present; a null preApplySketch shadows the whole sketch and a null
        /// applyCache skips aliasing. Unlike CalculateDofGeometry, context is dereferenced without
        /// a null check.
        /// </summary>
        public static List<GeometryGroup> CalculateGeometry(
            object actionGroup,
            SketchContext context,
            object preApplySketch = null,
            EntityCache applyCache = null)
        {
            var geometryGroups = new List<GeometryGroup>();
            // One transform serves both passes, so curves and icons land in the same model-space
            // frame.
            var xform = new SketchToModel(context.Sketch);
            CalculateSolvedGeometry(context, geometryGroups, xform, actionGroup, preApplySketch, applyCache);

            // Constraint symbols come from the actions' IconGuiAction entries.
            using (Py.GIL())
                CalculateIcons(actionGroup, geometryGroups, xform);

            return geometryGroups;
        }

        /// <summary>
        /// Builds degrees-of-freedom dot markers: sketch-space points mapped
        /// into model space for the shadow renderer.
        /// </summary>
        public static GeometryGroup CalculateDofGeometry(SketchContext context, List<Point> points)
        {
            // Missing input still yields a non-null, empty highlighted group.
            var group = new GeometryGroup { ShouldHighlight = true };
            if (context?.Sketch == null || points == null)
                return group;

            var xform = new SketchToModel(context.Sketch);
            foreach (var point in points)
            {
                // These points are not multiplied by 0.001, unlike those in AddPoint, so they must
                // already be in the transform's units.
                var (x, y, z) = xform.Apply(point.X, point.Y, point.Z);
                group.Points.Add(new Point(x, y, z));
            }
            return group;
        }

        /// <summary>
        /// Classifies each live curve and point against the pre-apply snapshot and appends the
        /// resulting groups; it takes the GIL itself, separately from the icon pass.
        /// </summary>
        private static void CalculateSolvedGeometry(
            SketchContext context,
            List<GeometryGroup> groups,
            SketchToModel xform,
            dynamic actionGroup,
            dynamic preApplySketch,
            EntityCache applyCache)
        {
            // Solved coordinates are read from the live sketch.
            var readCache = new EntityCache();
            // SwFrom.Read fills readCache, which AddCurve later uses to find the live segment for
            // tessellation by curve id.
            using (Py.GIL())
            {
                dynamic sketch = SwFrom.Read(context.Sketch, context, readCache);
                // An empty read adds no groups; the caller still computes icons.
                if (sketch == null)
                    return;

                if (preApplySketch == null)
                {
                    // No pre-apply snapshot: shadow everything in the live sketch.
                    var addedGroup = new GeometryGroup { ShouldHighlight = true };
                    foreach (dynamic curve in sketch.curves.values())
                        AddCurve(curve, readCache, addedGroup, xform);
                    foreach (dynamic point in sketch.points.values())
                        AddPoint(point, addedGroup, xform);
                    // Added even when empty, unlike the filtered groups below.
                    groups.Add(addedGroup);
                    return;
                }

                // Index the pre-apply snapshot by entity id.
                var preCurves = new Dictionary<string, dynamic>();
                // Only curves are indexed here, keeping the snapshot object for diffing; null ids
                // are skipped and a repeated id keeps the last curve.
                foreach (dynamic curve in preApplySketch.curves.values())
                {
                    string preId = (string)curve.id;
                    if (preId != null)
                        preCurves[preId] = curve;
                }

                // The ids of the pre-apply points decide whether a live point is new.
                var prePointIds = new HashSet<string>();
                foreach (dynamic point in preApplySketch.points.values())
                {
                    string preId = (string)point.id;
                    if (preId != null)
                        prePointIds.Add(preId);
                }

                // Entity hues come from the actions' highlight styles.
                Dictionary<string, Color> highlightColors = CollectHighlightColors(actionGroup);
                // Must run before the loops below, which look entities up by their document ids.
                AliasCreatedEntities(highlightColors, applyCache, context);
                // Passed unchanged to has_entity_changed for every compared curve.
                dynamic maxBoundedLen = sketch.get_max_bounded_len();

                dynamic entityDiff = Py.Import("design.entity_diff");
                var primaries = new List<GeometryGroup>();

                // One group per hue.
                GeometryGroup PrimaryFor(string id)
                {
                    // Groups are reused when existing.Color.Equals(target), so ids sharing a style
                    // colour share a group, while unstyled ids, such as plain added entities, fall
                    // back to ShadowColors.Primary.
                    Color target = id != null && highlightColors.TryGetValue(id, out Color mapped)
                        ? mapped
                        : ShadowColors.Primary;
                    foreach (var existing in primaries)
                        if (existing.Color.Equals(target))
                            return existing;

                    var group = new GeometryGroup { ShouldHighlight = true, Color = target };
                    primaries.Add(group);
                    return group;
                }

                // Id-less and modified curves share one unhighlighted group.
                var unhighlightedGroup = new GeometryGroup { ShouldHighlight = false };

                // Checks run in order: created or added curves take a hue group, id-less curves go
                // to the shared group, and existing curves are kept only if changed; unchanged
                // curves are dropped.
                foreach (dynamic curve in sketch.curves.values())
                {
                    string currentId = (string)curve.id;
                    bool isCreatedEntity = currentId != null && highlightColors.ContainsKey(currentId);
                    dynamic preVersion = null;
                    // When the flow reaches the diff below, currentId is non-null and was found,
                    // so preVersion is always assigned there.
                    bool existedBefore = currentId != null && preCurves.TryGetValue(currentId, out preVersion);
                    bool isAddedEntity = currentId != null && !existedBefore;

                    if (isCreatedEntity || isAddedEntity)
                    {
                        // Created/added entities shadow in their hue.
                        AddCurve(curve, readCache, PrimaryFor(currentId), xform);
                        continue;
                    }

                    if (currentId == null)
                    {
                        AddCurve(curve, readCache, unhighlightedGroup, xform);
                        continue;
                    }

                    // The snapshot version and the live curve are compared; a true result draws
                    // the curve unhighlighted.
                    if ((bool)entityDiff.has_entity_changed(preVersion, curve, maxBoundedLen))
                        AddCurve(curve, readCache, unhighlightedGroup, xform);
                }

                // Points are drawn only when created or new; id-less and moved points are not
                // shadowed.
                foreach (dynamic point in sketch.points.values())
                {
                    string currentId = (string)point.id;
                    bool isCreatedPoint = currentId != null && highlightColors.ContainsKey(currentId);
                    bool isAddedPoint = currentId != null && !prePointIds.Contains(currentId);

                    if (isCreatedPoint || isAddedPoint)
                        AddPoint(point, PrimaryFor(currentId), xform);
                }

                // Empty hue groups are dropped, and the rest keep the order in which their colours
                // were first met.
                groups.AddRange(primaries.Where(g => g.HasDrawable));
                if (unhighlightedGroup.HasDrawable)
                    groups.Add(unhighlightedGroup);
            }
        }

        // Maps each entity id to the colour of its highlight style.
        private static Dictionary<string, Color> CollectHighlightColors(dynamic actionGroup)
        {
            var colors = new Dictionary<string, Color>();
            dynamic cadAction = Py.Import("design.cad_action");
            // highlight_styles yields id-to-style pairs, where a style carries a colour and a
            // transparency.
            dynamic styles = cadAction.highlight_styles(actionGroup.actions);

            foreach (dynamic item in styles.items())
            {
                // The colour's value is read as an indexable RGB triple of 0-255 integers.
                dynamic color = item[1].color.value;
                // A repeated id overwrites the earlier entry.
                colors[(string)item[0]] = ToColor(
                    ((int)color[0], (int)color[1], (int)color[2]),
                    (double)item[1].transparency);
            }

            return colors;
        }

        // Entities created by the apply are keyed by their apply-cache ids;
        // alias each one under the id the document gives it.
        private static void AliasCreatedEntities(
            Dictionary<string, Color> colors, EntityCache applyCache, SketchContext context)
        {
            // Without a cache or a document there is nothing to translate, and the ids are used as
            // they stand.
            if (applyCache == null || context?.Doc == null)
                return;

            // A snapshot copy is iterated because entries are added during the loop, which would
            // invalidate a live dictionary enumerator.
            foreach (var row in colors.ToList())
            {
                object swEntity = applyCache.GetSwEntity(row.Key);
                if (swEntity == null)
                    continue;

                string target = SwFrom.GetId(context.Doc, swEntity);
                // An entry already present under the document id wins, so an alias never
                // overwrites it.
                if (target != null && !colors.ContainsKey(target))
                    colors[target] = row.Value;
            }
        }

        // Style colours are 0-255 RGB; transparency becomes alpha.
        private static Color ToColor((int r, int g, int b) rgb, double transparency)
        {
            // For example, (255, 128, 0) with transparency 0.25 becomes roughly (1.0, 0.502, 0.0)
            // with alpha 0.75.
            return new Color(rgb.r / 255f, rgb.g / 255f, rgb.b / 255f,
                (float)(1.0 - transparency));
        }

        private static void AddCurve(dynamic curve, EntityCache readCache, GeometryGroup group, SketchToModel xform)
        {
            bool construction = curve.construction == true;
            string curveType = curve.__class__.__name__;
            // Coordinates are multiplied by 0.001 before the transform, converting millimetres to
            // metres.

            if (curveType == LINE_TYPE)
            {
                // Line endpoints are scaled and mapped separately; lines are not tessellated.
                double x1 = (double)curve.start.x * UnitConverter.MmToMeters;
                double y1 = (double)curve.start.y * UnitConverter.MmToMeters;
                double z1 = (double)curve.start.z * UnitConverter.MmToMeters;

                double x2 = (double)curve.end.x * UnitConverter.MmToMeters;
                double y2 = (double)curve.end.y * UnitConverter.MmToMeters;
                double z2 = (double)curve.end.z * UnitConverter.MmToMeters;

                var (gx1, gy1, gz1) = xform.Apply(x1, y1, z1);
                var (gx2, gy2, gz2) = xform.Apply(x2, y2, z2);
                group.Lines.Add(new Line(gx1, gy1, gz1, gx2, gy2, gz2, construction));
                return;
            }

            // Other curves are tessellated; the live segment is looked up by id.
            string key = (string)curve.id;
            // Yields null for a null id or an uncached id, which leaves TessellateCurve with no
            // live fallback.
            var live = readCache.GetSwEntity(key) as SketchSegment;
            (Point[] Points, bool Closed)? tessellated = TessellateCurve(curve, live);
            // A null result, from an unknown type without a live segment or from failed live
            // sampling, means the curve is silently not drawn.
            if (tessellated == null)
                return;

            Point[] points = tessellated.Value.Points;
            bool closed = tessellated.Value.Closed;

            // Points are mapped in place in the array that Sweep or SampleLiveCurve just created.
            for (int i = 0; i < points.Length; i++)
            {
                var (gx, gy, gz) = xform.Apply(points[i].X, points[i].Y, points[i].Z);
                points[i] = new Point(gx, gy, gz);
            }

            group.Curves.Add(new TessellatedCurve(points, closed, construction));
        }

        /// <summary>
        /// Tessellates a solved sketch curve into a closed (full ellipse/circle)
        /// or open (arc) point ring. 3D sketches and unrecognised curve types
        /// are sampled from the live segment. Internal for testing.
        /// </summary>
        internal static (Point[] Points, bool Closed)? TessellateCurve(dynamic curve, SketchSegment seg)
        {
            // 3D sketches have no sketch plane: sample the live curve instead.
            if (seg != null && (seg.GetSketch()?.Is3D() ?? false))
                return SampleLiveCurve(seg);

            // Other curve types fall back to the live curve.
            string currentType = curve.__class__.__name__;
            switch (currentType)
            {
                case CIRCLE_TYPE:
                case ARC_TYPE:
                case ELLIPSE_TYPE:
                case ELLIPTICAL_ARC_TYPE:
                    break;
                default:
                    // An unrecognised type with no live segment cannot be drawn.
                    return seg != null ? SampleLiveCurve(seg) : null;
            }

            // Parametric results are scaled here, while live-sampled points come back unscaled
            // from Evaluate2.
            (double X, double Y) u;
            (double X, double Y) v;
            (double X, double Y, double Z) center = ScaledPoint(curve.center);
            // Circles and ellipses sweep a full turn starting at parameter 0.
            double from = 0, span = TwoPi;

            if (currentType == CIRCLE_TYPE || currentType == ARC_TYPE)
            {
                // Circles use axis-aligned u and v; radius 10 gives u = (0.01, 0) and v = (0,
                // 0.01).
                double r = (double)curve.radius * UnitConverter.MmToMeters;
                u = (r, 0);
                v = (0, r);

                if (currentType == ARC_TYPE)
                {
                    // The arc starts at start_angle and spans the first element of arc_sweep; for
                    // example, a start of 0 and a sweep of π/2 give a quarter circle.
                    dynamic math = Py.Import("design.design_math");
                    dynamic sweep = math.arc_sweep(curve);
                    from = (double)curve.start_angle();
                    span = (double)sweep[0];
                }
            }
            else
            {
                // The axis components are not scaled; v is the axis turned 90° counterclockwise,
                // so axis (1, 0), major 20 and minor 10 give u = (0.02, 0) and v = (0, 0.01).
                double axisX = (double)curve.major_axis.x;
                double axisY = (double)curve.major_axis.y;
                double rMajor = (double)curve.major_radius * UnitConverter.MmToMeters;
                double rMinor = (double)curve.minor_radius * UnitConverter.MmToMeters;
                u = (rMajor * axisX, rMajor * axisY);
                v = (-rMinor * axisY, rMinor * axisX);

                if (currentType == ELLIPTICAL_ARC_TYPE)
                {
                    // The span wraps into (0, 2π]: from 3 and an end parameter of -3 give -6 + 2π
                    // ≈ 0.283, and equal ends give a full turn.
                    from = ParameterOf(ScaledPoint(curve.start), center, u, v);
                    span = ParameterOf(ScaledPoint(curve.end), center, u, v) - from;
                    while (span <= 0) span += TwoPi;
                }
            }

            // Only full circles and ellipses are closed; both arc types stay open.
            bool closed = currentType == CIRCLE_TYPE || currentType == ELLIPSE_TYPE;
            return (Sweep(center, u, v, from, span, closed), closed);
        }

        private static Point[] Sweep((double X, double Y, double Z) center,
            (double X, double Y) u, (double X, double Y) v,
            double from, double span, bool closed)
        {
            // Closed rings omit the repeated end point, giving 64 points at steps of 2π/64, while
            // open arcs get 65 so the last point lands exactly on from + span.
            int count = closed ? CurveSegments : CurveSegments + 1;
            var points = new Point[count];
            for (int i = 0; i < count; i++)
            {
                // Each point is center + cos(t)·u + sin(t)·v, which traces a circle when u and v
                // are equal perpendicular radii and an ellipse otherwise.
                double t = from + span * i / CurveSegments;
                double c = System.Math.Cos(t);
                double s = System.Math.Sin(t);
                points[i] = new Point(
                    center.X + c * u.X + s * v.X,
                    center.Y + c * u.Y + s * v.Y,
                    center.Z);
            }
            return points;
        }

        // Ellipse parameter of a point, from its projections on the two axes.
        private static double ParameterOf((double X, double Y, double Z) point,
            (double X, double Y, double Z) center, (double X, double Y) u, (double X, double Y) v)
        {
            double dx = point.X - center.X;
            double dy = point.Y - center.Y;
            // Each axis projection is divided by that axis' squared length to recover cos and sin;
            // with u = (0.02, 0) and v = (0, 0.01), offset (0, 0.01) gives cos 0, sin 1 and a
            // parameter of π/2.
            double cos = (dx * u.X + dy * u.Y) / (u.X * u.X + u.Y * u.Y);
            double sin = (dx * v.X + dy * v.Y) / (v.X * v.X + v.Y * v.Y);
            return System.Math.Atan2(sin, cos);
        }

        // Samples the live SolidWorks curve between its end parameters.
        private static (Point[] Points, bool Closed)? SampleLiveCurve(SketchSegment seg)
        {
            var curve = seg.GetCurve() as Curve;
            if (curve == null)
                return null;

            // Without end parameters the curve cannot be sampled, so nothing is drawn.
            if (!curve.GetEndParams(out double t0, out double t1, out bool closed, out bool periodic))
                return null;

            // The same count rule as Sweep applies, taking closedness from the live curve.
            int count = closed ? CurveSegments : CurveSegments + 1;
            var points = new Point[count];
            for (int i = 0; i < count; i++)
            {
                // The parameter runs linearly from t0 to t1 in 64 equal steps.
                double t = t0 + (t1 - t0) * i / CurveSegments;
                var res = curve.Evaluate2(t, 0) as double[];
                // A single failed evaluation abandons the whole curve rather than leaving a gap;
                // entries 0 to 2 are taken as the point.
                if (res == null || res.Length < 4 || !EvaluateSucceeded(res[3]))
                    return null;

                points[i] = new Point(res[0], res[1], res[2]);
            }
            return (points, closed);
        }

        // Evaluate2 reports its status in the low 32 bits of the returned value.
        internal static bool EvaluateSucceeded(double status)
        {
            // DoubleToInt64Bits reinterprets the raw bits rather than converting the number;
            // success requires the low 32 bits to equal 1.
            return (System.BitConverter.DoubleToInt64Bits(status) & 0xFFFFFFFF) == 1;
        }

        private static void AddPoint(dynamic point, GeometryGroup group, SketchToModel xform)
        {
            // Uses the same 0.001 scale as AddCurve.
            double x = (double)point.x * UnitConverter.MmToMeters;
            double y = (double)point.y * UnitConverter.MmToMeters;
            double z = (double)point.z * UnitConverter.MmToMeters;

            var (gx, gy, gz) = xform.Apply(x, y, z);
            group.Points.Add(new Point(gx, gy, gz));
        }

        // Constraint symbol images, keyed by the design icon name.
        private static readonly string IconsDir = Path.Combine(AddinPaths.ResolveGraphicsAssetsDir(), "action_icons");
        /// <summary>
        /// Each missing path is warned about once for as long as the class stays loaded.
        /// </summary>
        private static readonly HashSet<string> WarnedMissing = new HashSet<string>();
        /// <summary>
        /// Icon names not listed here are skipped without a warning.
        /// </summary>
        private static readonly Dictionary<string, string> IconFiles = new Dictionary<string, string>
        {
            ["COINCIDENT"] = "coincident.png",
            ["PERPENDICULAR"] = "perpendicular.png",
            ["PARALLEL"] = "parallel.png",
            ["TANGENT"] = "tangent.png",
            ["CONCENTRIC"] = "concentric.png",
            ["SYMMETRY"] = "symmetry.png",
            ["EQUALS"] = "equals.png",
            ["HORIZONTAL"] = "horizontal.png",
            ["VERTICAL"] = "vertical.png",
            ["DIMENSION"] = "dimension.png",
            ["CIRCLE_CENTERLINE"] = "centerline_circle.png",
            ["RECTANGLE_CENTERLINE"] = "centerline_rect.png"
        };

        // Draws the image of every IconGuiAction among the actions' gui actions.
        private static void CalculateIcons(dynamic actionGroup, List<GeometryGroup> groups, SketchToModel xform)
        {
            dynamic icons = Py.Import("design.icons");
            // Converted to alpha as in ToColor; for example, a transparency of 0.3 gives 0.7.
            float iconAlpha = 1.0f - (float)(double)icons.ICON_TRANSPARENCY;

            dynamic actions = actionGroup.actions;
            // Python sequences are walked by explicit length and index.
            int count = (int)actions.__len__();
            GeometryGroup iconGroup = null;
            for (int i = 0; i < count; i++)
            {
                dynamic action = actions[i];

                dynamic guiActions = action.gui_actions;
                if (guiActions == null)
                    continue;

                int guiCount = (int)guiActions.__len__();
                for (int j = 0; j < guiCount; j++)
                {
                    dynamic gui = guiActions[j];
                    string guiClass = gui.__class__.__name__;
                    // Only this exact class name matches, not subclasses.
                    if (guiClass != "IconGuiAction")
                        continue;

                    string iconName = (string)gui.icon.name;
                    if (!IconFiles.TryGetValue(iconName, out string file))
                        continue;

                    string path = Path.Combine(IconsDir, file);
                    if (!File.Exists(path))
                    {
                        if (WarnedMissing.Add(path))
                            Log.Warn($"Shadow icon missing: {path}");
                        continue;
                    }

                    // Icon locations use the same 0.001 scale as points.
                    double x = (double)gui.location.x * UnitConverter.MmToMeters;
                    double y = (double)gui.location.y * UnitConverter.MmToMeters;
                    double z = (double)gui.location.z * UnitConverter.MmToMeters;
                    var (gx, gy, gz) = xform.Apply(x, y, z);

                    // Created lazily so that no empty icon group is returned; all icons share this
                    // one highlighted group.
                    if (iconGroup == null)
                    {
                        iconGroup = new GeometryGroup { ShouldHighlight = true };
                        groups.Add(iconGroup);
                    }

                    iconGroup.Icons.Add(new Icon(path, gx, gy, gz, iconAlpha));
                }
            }
        }

        /// <summary>
        /// Maps sketch-space points into model space through the inverse of the
        /// sketch's ModelToSketchTransform; falls back to identity when it can't be read.
        /// </summary>
        private readonly struct SketchToModel
        {
            /// <summary>
            /// Null means the identity mapping.
            /// </summary>
            private readonly double[] _m;

            public SketchToModel(ISketch sketch)
            {
                _m = null;
                try
                {
                    // ArrayData: nine rotation terms [0-8], then the translation [9-11].
                    var data = (sketch?.ModelToSketchTransform?.Inverse() as MathTransform)
                        ?.ArrayData as double[];
                    // Arrays shorter than 12 entries cannot hold rotation plus translation and are
                    // rejected.
                    if (data != null && data.Length >= 12)
                        _m = data;
                    else
                        Log.Warn("SketchToModel: could not read sketch transform; shadows will use identity (correct only for front-plane sketches).");
                }
                catch (System.Exception e)
                {
                    Log.Warn("SketchToModel: sketch transform read failed (" + e.Message + "); shadows will use identity (correct only for front-plane sketches).");
                }
            }

            public (double x, double y, double z) Apply(double x, double y, double z)
            {
                if (_m == null)
                    return (x, y, z);
                // Rotation terms are read column-wise before the translation is added; an identity
                // rotation with translation (0, 0, 0.05) sends (0.01, 0, 0) to (0.01, 0, 0.05).
                return (
                    _m[0] * x + _m[3] * y + _m[6] * z + _m[9],
                    _m[1] * x + _m[4] * y + _m[7] * z + _m[10],
                    _m[2] * x + _m[5] * y + _m[8] * z + _m[11]
                );
            }
        }

        // Reads an {x, y, z} point and scales it.
        private static (double X, double Y, double Z) ScaledPoint(dynamic point)
        {
            // Each coordinate is multiplied by UnitConverter.MmToMeters.
            double x = (double)point.x * UnitConverter.MmToMeters;
            double y = (double)point.y * UnitConverter.MmToMeters;
            double z = (double)point.z * UnitConverter.MmToMeters;
            return (x, y, z);
        }
    }
}
