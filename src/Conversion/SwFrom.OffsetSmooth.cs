/*
 * Turns three kinds of sketch data into design objects. Offset curves that share one source become
 * a single offset constraint, with the distance measured from the first offset that has a cached
 * design object. Spline continuity relations are collected once per unordered pair of segments,
 * with the G3 relation winning over G2, and each pair that converts is added to the design sketch.
 * A display dimension's annotation position is read in mm as an ephemeral point. Design objects
 * come from the shared EntityCache through GetCachedDesignObject, and the Python lists and
 * constraints are built while the GIL is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Python.Runtime;

namespace Fennetec.Addin.SW.Conversion;

/// <summary>
/// Converts a SolidWorks Sketch to a dynamic design object.
/// </summary>
public static partial class SwFrom
{
    /// <summary>
    /// Relation type code handled as the G2 case; relations of this type give isG3 = false.
    /// </summary>
    private const int EqualCurvatureRelationType = (int)swConstraintType_e.swConstraintType_EQUALCURVATURE;
    /// <summary>
    /// Relation type code handled as the G3 case; for the same spline pair it overrides a G2
    /// relation.
    /// </summary>
    private const int SmoothRelationType = (int)swConstraintType_e.swConstraintType_SMOOTH;

    /// <summary>
    /// Read all offset curves sharing the same source and aggregate them into one OffsetConstraint.
    /// </summary>
    private static dynamic? ReadOffsetGroup(SketchContext context, EntityCache cache, object source, List<object> offsets, int index, dynamic designSketch)
    {
        // Get design object for source
        dynamic designSource = GetCachedDesignObject(context, cache, source);
        // Without a design object for the source the constraint would have no parent, so the whole
        // group is dropped.
        if (designSource == null)
        {
            Log.Debug($"Could not find design object for offset source");
            return null;
        }

        // Collect valid design children
        List<dynamic> designChildren = new List<dynamic>();
        // Offsets without a design object are skipped rather than failing the group; the first one
        // that has a design object is the only curve the distance is measured from.
        object? representativeOffset = null;
        foreach (var offset in offsets)
        {
            dynamic designChild = GetCachedDesignObject(context, cache, offset);
            if (designChild != null)
            {
                designChildren.Add(designChild);
                if (representativeOffset == null) representativeOffset = offset;
            }
        }

        if (designChildren.Count == 0)
        {
            Log.Debug("No valid design objects for offset curves");
            return null;
        }

        // Calculate offset distance from the first offset curve that has a design object
        double distance = CalculateOffsetDistance(source, representativeOffset!);
        // CalculateOffsetDistance also returns 0 for unsupported or mixed shape pairs and for a
        // zero-length source line, so any of these drops the whole group, as does a true zero
        // distance.
        if (distance <= 0)
        {
            Log.Debug("Could not calculate offset distance");
            return null;
        }

        Log.Debug($"Offset distance: {distance:F2}mm");

        // The id is unique only if the caller passes a distinct index for each group.
        string objectId = $"offset_{index}";

        // Creating Python lists and calling into the design module requires holding the GIL.
        using (Py.GIL())
        {
            var parents = new PyList();
            parents.Append((PyObject)designSource);

            var children = new PyList();
            foreach (var designChild in designChildren)
            {
                children.Append((PyObject)designChild);
            }

            return _design.OffsetConstraint(
                id: objectId,
                parents: parents,
                children: children,
                dimension: null,
                distance: distance,
                topology_matched: true
            );
        }
    }

    /// <summary>
    /// Calculate the distance between a source curve and its offset.
    /// For lines calculates distance from point to line, for arcs the difference of the radii.
    /// </summary>
    private static double CalculateOffsetDistance(object source, object offset)
    {
        // For lines, calculate perpendicular distance from a point on the offset line to the source line
        if (source is SketchLine srcLine && offset is SketchLine offLine)
        {
            // If any endpoint is not a SketchPoint, the line branch is skipped; the arc test then
            // fails for lines, so the result is 0.
            var srcStart = srcLine.GetStartPoint2() as SketchPoint;
            var srcEnd = srcLine.GetEndPoint2() as SketchPoint;
            var offStart = offLine.GetStartPoint2() as SketchPoint;

            if (srcStart != null && srcEnd != null && offStart != null)
            {
                // Get coordinates in mm
                double offX = UnitConverter.ToMm(offStart.X);
                double offY = UnitConverter.ToMm(offStart.Y);

                double srcX = UnitConverter.ToMm(srcStart.X);
                double srcY = UnitConverter.ToMm(srcStart.Y);
                double endX = UnitConverter.ToMm(srcEnd.X);
                double endY = UnitConverter.ToMm(srcEnd.Y);

                // Calculate perpendicular distance from point to line
                double dx = endX - srcX;
                double dy = endY - srcY;
                double lineLength = Math.Sqrt(dx * dx + dy * dy);

                // A zero-length source line has no direction, so it falls through and yields 0.
                if (lineLength > 0)
                {
                    // Point-to-line distance |dy·x − dx·y + x2·y1 − y2·x1| / length. Example:
                    // source (0,0)→(10,0) and offset start (3,5) give |0 − 50 + 0 − 0| / 10 = 5.
                    return Math.Abs((endY - srcY) * offX - (endX - srcX) * offY + endX * srcY - endY * srcX) / lineLength;
                }
            }
        }

        // For arcs, return the difference of the radii
        if (source is SketchArc srcArc && offset is SketchArc offArc)
        {
            double srcRadius = UnitConverter.ToMm(srcArc.GetRadius());
            double offRadius = UnitConverter.ToMm(offArc.GetRadius());
            // The absolute value makes inward and outward offsets both positive, e.g. radii 20 and
            // 15 give 5; equal radii give 0, which the caller rejects.
            return Math.Abs(offRadius - srcRadius);
        }

        // Other shapes are not supported
        return 0;
    }

    /// <summary>
    /// Scan sketch relations for G2/G3 constraints and create design SmoothConstraint objects.
    /// </summary>
    private static void ReadSmoothConstraints(SketchContext context, IReadOnlyList<SketchRelation> relations,
        dynamic designSketch, EntityCache cache)
    {
        // Collect spline pairs from G2/G3 relations, deduplicating and preferring G3 over G2
        Dictionary<string, (object spline1, object spline2, bool isG3)> pairs = new Dictionary<string, (object, object, bool)>();
        foreach (SketchRelation relation in relations)
        {
            int relType = relation.GetRelationType();
            if (relType != EqualCurvatureRelationType
                && relType != SmoothRelationType) continue;

            object[]? entities = relation.GetDefinitionEntities2() as object[];
            // Only the first two definition entities are used; relations with fewer are ignored.
            if (entities == null || entities.Length < 2) continue;

            SketchSegment seg1 = entities[0] as SketchSegment;
            SketchSegment seg2 = entities[1] as SketchSegment;
            if (seg1 == null || seg2 == null) continue;

            // At least one side must be a spline; a pair with no spline is skipped.
            if (!(seg1 is SketchSpline) && !(seg2 is SketchSpline)) continue;

            string id1 = GetId(context.Doc, seg1) ?? "";
            string id2 = GetId(context.Doc, seg2) ?? "";
            // Both ids are needed to build the pair key.
            if (string.IsNullOrEmpty(id1) || string.IsNullOrEmpty(id2)) continue;

            // Ordering the ids makes A–B and B–A the same key, e.g. ids "b" and "a" both give
            // "a|b".
            string key = string.Compare(id1, id2) < 0 ? id1 + "|" + id2 : id2 + "|" + id1;
            bool isG3 = relType == SmoothRelationType;
            // The first segments seen for a key are kept; a later G3 relation only raises the flag
            // and keeps the original segment order.
            if (!pairs.TryGetValue(key, out var existing)) pairs[key] = (seg1, seg2, isG3);
            else if (isG3 && !existing.isG3) pairs[key] = (existing.spline1, existing.spline2, true);
        }

        if (pairs.Count == 0) return;

        Log.Debug($"Found {pairs.Count} smooth constraint(s)");

        int converted = 0;
        foreach (KeyValuePair<string, (object spline1, object spline2, bool isG3)> pair in pairs)
        {
            var (spline1, spline2, isG3) = pair.Value;
            try
            {
                // converted is passed as the index, so indexes run consecutively over successful
                // pairs and a failed pair does not use one up.
                dynamic? constraint = ReadSmoothPair(context, cache, spline1, spline2, isG3, converted);
                if (constraint != null)
                {
                    Log.Debug($"Smooth constraint (G{(isG3 ? 3 : 2)}) created");
                    designSketch.add(constraint);
                    converted++;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged per pair and the loop goes on, so one bad relation does not
                // stop the others.
                Log.Debug($"Error converting smooth constraint: {ex.Message}");
            }
        }

        if (converted > 0) Log.Debug($"Converted {converted} smooth constraint(s)");
    }

    /// <summary>
    /// Read the annotation position of a display dimension in mm, returning a Python EphemeralPoint.
    /// Returns the origin when no position is available.
    /// </summary>
    private static dynamic ReadTextPosition(IDisplayDimension dispDim)
    {
        // A missing annotation or position falls back to the origin below, which callers cannot
        // tell apart from a real position at 0,0.
        IAnnotation? annotation = dispDim.GetAnnotation() as IAnnotation;
        if (annotation != null)
        {
            double[]? pos = annotation.GetPosition() as double[];
            if (pos != null && pos.Length >= 2)
            {
                double x = UnitConverter.ToMm(pos[0]);
                double y = UnitConverter.ToMm(pos[1]);
                // z is optional; with only two values it is 0.
                double z = pos.Length > 2 ? UnitConverter.ToMm(pos[2]) : 0;
                return _design.EphemeralPoint(x: x, y: y, z: z);
            }
        }
        return _design.EphemeralPoint(x: 0, y: 0, z: 0);
    }
}
