/*
 * Converts a sketch's points, origin, segments and relations into a dynamic design sketch, passing
 * each item through SwRegistry.FromSw with a shared EntityCache and adding any non-null result.
 * Items of the wrong type or missing lists are skipped quietly. Segment and relation reads that
 * throw are caught, logged and skipped, so one bad item does not end the conversion.
 * ReadConstraints also fills a caller-supplied set with the entities of fixed relations.
 * ReadOffsetConstraints groups offset copies by their source curve and builds one constraint per
 * group through ReadOffsetGroup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwFrom
    {
        // ------------------------------------------------------------ private helpers

        private static void ReadPoints(SketchContext context, dynamic designSketch, EntityCache cache)
        {
            // If the context's sketch is not a Sketch, the cast gives null and no points are
            // added.
            var sketch = context.Sketch as Sketch;
            if (sketch == null) return;
            var raw = sketch.GetSketchPoints2() as object[];
            if (raw == null) return;
            Log.Debug($"Converting {raw.Length} points...");
            foreach (var obj in raw)
            {
                var sketchPoint = obj as SketchPoint;
                if (sketchPoint == null) continue;
                // The shared cache is passed through so the point's conversion can register it or
                // look it up.
                object value = SwRegistry.FromSw(sketchPoint, context, cache);
                designSketch.add(value);
            }
        }

        private static void ReadOrigin(SketchContext context, dynamic designSketch, EntityCache cache)
        {
            try
            {
                // The point comes from the document's origin profile feature, not from this
                // sketch.
                SketchPoint originPoint = FindOriginPoint(context.Doc);
                if (originPoint == null) return;
                // The origin is placed where the model origin falls in this sketch's own
                // coordinates, so a sketch on an offset plane gets a shifted origin.
                var xy = ModelOriginInSketch(context);  // point in the sketch (m or null)
                if (xy == null) return;
                var (x, y) = xy.Value;
                string id = GetId(context.Doc, originPoint);
                if (id == null) return;
                // Coordinates are converted from metres with UnitConverter.ToMm, z is 0, and the
                // point is created fixed.
                dynamic value = _design.Point(x: UnitConverter.ToMm(x), y: UnitConverter.ToMm(y), z: 0.0, id: id, @fixed: true);
                // The origin is registered under its id before it is added.
                cache.Register(originPoint, id, value);
                designSketch.add(value);
                // The same object is added as an entity and also set as the sketch's origin.
                designSketch.origin = value;
            }
            catch (Exception ex)
            {
                // Any failure only logs at debug level and leaves the sketch without an origin.
                Log.Debug("ReadOrigin: could not add the origin: " + ex.Message);
            }
        }

        /// <summary>
        /// The model origin in the sketch's own coordinates (metres): the translation part of
        /// the sketch's model-to-sketch transform. Null when there is no sketch or transform.
        /// </summary>
        private static (double x, double y)? ModelOriginInSketch(SketchContext context)
        {
            var data = context.Sketch?.ModelToSketchTransform?.ArrayData as double[];
            if (data == null || data.Length < 12) return null;
            // In a SolidWorks MathTransform's ArrayData, elements 0 to 8 are the rotation and 9 to
            // 11 the translation, so 9 and 10 give x and y.
            return (data[9], data[10]);
        }

        private static SketchPoint FindOriginPoint(IModelDoc2 doc)
        {
            // Features are walked in order, and the search stops at the first origin profile
            // feature.
            for (Feature f = doc?.FirstFeature() as Feature; f != null; f = f.GetNextFeature() as Feature)
            {
                if (f.GetTypeName2() != "OriginProfileFeature") continue;
                var s = f.GetSpecificFeature2() as Sketch;
                var pts = s?.GetSketchPoints2() as object[];
                // A missing or empty origin sketch ends the search with null; later features are
                // not checked.
                if (pts == null || pts.Length == 0) return null;
                return pts[0] as SketchPoint;
            }
            return null;
        }

        private static void ReadSegments(SketchContext context, dynamic designSketch, EntityCache cache)
        {
            var sketch = context.Sketch as Sketch;
            if (sketch == null) return;
            var raw = sketch.GetSketchSegments() as object[];
            if (raw == null) return;
            Log.Debug($"Converting {raw.Length} segments...");
            foreach (var obj in raw)
            {
                var segment = obj as SketchSegment;
                if (segment == null) continue;
                // If GetType throws, type stays null and the log reports the type as "unknown".
                int? type = null;
                dynamic value;
                try
                {
                    type = segment.GetType();
                    value = SwRegistry.FromSw(segment, context, cache);
                }
                catch (Exception ex)
                {
                    // A segment that does not follow the type's usual shape (a rotated
                    //    ellipse, ET_ELLIPTICALARC, returns garbage from the standard readers) would
                    //    throw and abort the entire rebuild after some
                    //    geometry has already been drawn. One bad segment is skipped and reported.
                    string typeName = type?.ToString() ?? "unknown";
                    Log.Warn($"Skipping SketchSegment type {typeName}: {ex}");
                    RecordOmission(designSketch, "a segment of type " + typeName + ": its read threw");
                    continue;
                }
                if (value != null)
                {
                    designSketch.add(value);
                }
                else
                {
                    // A null result means there is no converter. Text segments get their own
                    // wording in the omission record.
                    RecordOmission(designSketch, type == (int)swSketchSegments_e.swSketchTEXT ? "sketch text" : $"a segment of type {type}: it has no converter");
                }
            }
        }

        private static void ReadConstraints(SketchContext context, IReadOnlyList<SketchRelation> relations, dynamic designSketch, EntityCache cache, HashSet<object> fixedEntities)
        {
            foreach (var relation in relations)
            {
                // Fixed-relation entities are collected before conversion, so they stay in the set
                // even if the conversion below throws.
                if (relation.GetRelationType() == (int)swConstraintType_e.swConstraintType_FIXED)
                {
                    if (relation.GetDefinitionEntities2() is object[] ent)
                    {
                        foreach (object e in ent) fixedEntities.Add(e);
                    }
                }

                try
                {
                    dynamic value = SwRegistry.FromSw(relation, context, cache);
                    if (value != null) designSketch.add(value);
                }
                catch (Exception ex)
                {
                    // A failed relation is logged at debug level only and leaves no omission
                    // record.
                    Log.Debug("Error converting constraint: " + ex.Message);
                }
            }
        }

        private static void ReadOffsetConstraints(SketchContext context, IReadOnlyList<SketchRelation> relations, dynamic designSketch, EntityCache cache)
        {
            // Group offset copies by source curve
            var offsetGroups = GroupCopiesBySource(context, relations, (int)swConstraintType_e.swConstraintType_SKETCHOFFSET);

            if (offsetGroups.Count == 0) return;

            Log.Debug($"Found {offsetGroups.Count} offset source(s)");

            // offsetIndex rises only when a constraint is created, so the indices passed to
            // ReadOffsetGroup are consecutive across the created constraints.
            int offsetIndex = 0;
            foreach (var kvp in offsetGroups)
            {
                object source = kvp.Value.Source;
                List<object> copies = kvp.Value.Copies;

                // A source with no copies is skipped and uses no index.
                if (copies.Count == 0) continue;

                try
                {
                    var offsetConstraint = ReadOffsetGroup(context, cache, source, copies, offsetIndex, designSketch);
                    if (offsetConstraint != null)
                    {
                        Log.Debug($"Offset constraint created successfully");
                        designSketch.add(offsetConstraint);
                        offsetIndex++;
                    }
                }
                catch (Exception ex)
                {
                    // A failed group is logged and skipped without changing the index.
                    Log.Debug("Error converting offset constraint: " + ex.Message);
                }
            }

            // After the loop, offsetIndex equals the number of offset constraints added.
            if (offsetIndex > 0)
            {
                Log.Debug($"Converted {offsetIndex} offset constraint(s)");
            }
        }
    }
}
