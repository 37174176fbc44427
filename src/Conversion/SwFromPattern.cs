/*
 * Rebuilds each group of repeated sketch copies as one pattern constraint in the design sketch. It
 * does this in four steps: gather the copies per source through the shared grouping delegate, give
 * larger groups the first claim on their member ids, classify each group as a straight row or a
 * ring from its member positions in mm, and build the matching constraint. A linear group gets a
 * direction line built from the seed and first copy, and a circular group gets a centre Point
 * added to the sketch. Groups that are skipped, fail or throw are logged and recorded as omissions
 * on the design sketch. The running pattern index feeds every generated id, so it advances only
 * when a constraint is actually added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Python.Runtime;
using Fennetec.Addin.SW;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Converts SolidWorks sketch pattern relations (groups of copies gathered per source)
    /// into rectangular/circular pattern constraints in the design.
    ///
    /// Copies are grouped by SwFrom.GroupCopiesBySource; each group is classified as linear
    /// or circular from the positions of its members, and the spacing, sweep angle and
    /// symmetry flags of the constraint are derived from that geometry.
    /// </summary>
    internal static class SwFromPattern
    {
        /// <summary>
        /// Resolved through DesignModule.Design on every access rather than stored, and only used
        /// inside Python GIL blocks.
        /// </summary>
        private static dynamic _design => DesignModule.Design;

        // Copies-by-source gathering shared with SwFrom.
        internal static Func<SketchContext, IReadOnlyList<SketchRelation>, int, Dictionary<string, (object Source, List<object> Copies, HashSet<string> CopyIds)>> GroupCopies =
            SwFrom.GroupCopiesBySource;

        /// <summary>
        /// Linear is also the fallback whenever positions are missing or no circle can be
        /// established.
        /// </summary>
        private enum PatternType { Linear, Circular }

        // All positions are in SI METRES from the sketch handler, while the python spec
        // builders expect mm.
        private static (double X, double Y)? ToMm((double X, double Y)? p)
        {
            // A missing position stays null so callers can treat it as a failed read rather than a
            // point at the origin.
            if (!p.HasValue)
                return null;
            return (UnitConverter.ToMm(p.Value.X), UnitConverter.ToMm(p.Value.Y));
        }

        // A list of `quantity` Python False booleans, shared by both pattern constraints to
        // pre-populate the child suppressed flags.
        private static PyList UnsuppressedFlags(int quantity)
        {
            // Must run under the GIL; both callers invoke it inside Py.GIL(). A quantity of zero
            // or less yields an empty list, and the same False object is appended once per
            // instance.
            var flags = new PyList();
            using (var pyFalse = false.ToPython())
                for (int i = 0; i < quantity; i++) flags.Append(pyFalse);
            return flags;
        }

        /// <summary>
        /// Read native sketch patterns and add one pattern constraint per group to the
        /// design sketch.
        /// </summary>
        public static void ReadPatterns(SketchContext context,
            IReadOnlyList<SketchRelation> relations,
            dynamic designSketch, EntityCache cache)
        {
            // Contexts whose sketch is not a SolidWorks Sketch produce no patterns at all.
            if (!(context.Sketch is Sketch sketch))
                return;

            // Each entry is keyed by the source id and carries the source entity, its copies and
            // the ids of its copies.
            var patternGroups = GroupCopies(context, relations, (int)swConstraintType_e.swConstraintType_PATTERNED);

            if (patternGroups.Count == 0)
                return;

            Log.Debug($"Found {patternGroups.Count} pattern source(s)");

            // An instance can be BOTH a copy of one pattern and the source of others.
            // Claim the largest pattern first: its sources, and anything else claimed, win, and
            // the losing group is skipped instead of being built again as a duplicate pattern.
            var groups = patternGroups.OrderByDescending(kvp => kvp.Value.Copies.Count).ToList();
            // Ids are claimed before the rebuild is attempted, so a group that later fails or
            // throws still blocks any smaller group that shares one of its members.
            var claimed = new HashSet<string>();
            // Member sets of every group that got past the overlap check, used to tell a fully
            // nested group from a partial overlap.
            var handledGroups = new List<HashSet<string>>();
            // Advances only after a constraint is added, so the ids stay contiguous and a failed
            // group's index is reused by the next group.
            int patternIndex = 0;

            foreach (var kvp in groups)
            {
                var sourceId = kvp.Key;
                var source = kvp.Value.Source;
                var copies = kvp.Value.Copies;

                if (copies.Count == 0)
                    continue;

                // A fresh set so adding the source id does not alter the grouping result.
                var memberIds = new HashSet<string>(kvp.Value.CopyIds) { sourceId };
                // Example: group A (source s1, copies c1, c2, c3) sorts first and claims {s1, c1,
                // c2, c3}. Group B (source c1, copy c4) then overlaps through its source, and
                // since {c1, c4} is not inside A's set, it is recorded as an omission. A group B
                // of {c1, c2} would be skipped silently.
                if (claimed.Overlaps(memberIds))
                {
                    Log.Debug(claimed.Contains(sourceId)
                        ? "Skipping pattern group - an earlier group took its source"
                        : "Skipping pattern group - an earlier group took one of its copies");
                    // A nested pattern whose every member an earlier group also had adds
                    // nothing; any other shared member is recorded as an omission.
                    if (!handledGroups.Any(group => group.IsSupersetOf(memberIds)))
                    {
                        SwFrom.RecordOmission(designSketch,
                            $"a native sketch pattern with {CopiesText(copies.Count)}: it shares a member with a larger pattern");
                    }
                    continue;
                }

                // Fallback label used when type detection itself throws; it is replaced once the
                // type is known.
                var patternLabel = $"native sketch pattern with {CopiesText(copies.Count)}";
                dynamic patternConstraint = null;
                claimed.UnionWith(memberIds);
                handledGroups.Add(memberIds);

                try
                {
                    var patternType = DetectPatternType(source, copies, sketch);

                    Log.Debug($"{copies.Count} copies detected as {patternType}");

                    patternLabel =
                        $"native {patternType.ToString().ToLowerInvariant()} sketch pattern with {CopiesText(copies.Count)}";

                    if (patternType == PatternType.Circular)
                    {
                        Log.Debug("Converting circular pattern...");
                        // The circular builder adds its centre Point to the sketch itself, before
                        // returning the constraint.
                        patternConstraint = ReadCircularPatternGroup(context, cache, source, copies, patternIndex, designSketch, sketch);
                    }
                    else
                    {
                        Log.Debug("Converting linear pattern...");
                        // The linear builder adds nothing to the sketch; its direction line
                        // travels inside the pattern spec.
                        patternConstraint = ReadLinearPatternGroup(context, cache, source, copies, patternIndex);
                    }

                    // A group that could not be rebuilt is recorded as an omission instead of
                    // adding an empty pattern constraint.
                    if (patternConstraint == null)
                    {
                        var label = $"a {patternLabel}: it could not be rebuilt";
                        Log.Error($"Dropped {label}");
                        SwFrom.RecordOmission(designSketch, label);
                        continue;
                    }

                    // Only reached with a non-null constraint, so the sketch never receives an empty
                    // constraint.
                    designSketch.add(patternConstraint);
                    Log.Debug("Pattern constraint created successfully");
                    patternIndex++;
                }
                catch (Exception ex)
                {
                    // A throw after the circular builder added its centre Point would leave that
                    // point behind. Because the index has not advanced, this id matches the point
                    // created for the failed group.
                    designSketch.remove(CircularCenterId(patternIndex));
                    var label = $"a {patternLabel}: its rebuild threw";
                    Log.Error(ex, $"Dropped {label}");
                    SwFrom.RecordOmission(designSketch, label);
                    continue;
                }
            }

            // The index equals the number of constraints added, since it grows only on success.
            if (patternIndex > 0)
                Log.Debug($"Converted {patternIndex} pattern constraint(s)");
        }

        // Count phrase for log lines and fallback labels (1 copy, not 1 copies).
        private static string CopiesText(int count) =>
            count == 1 ? "1 copy" : $"{count} copies";

        /// <summary>
        /// Determine if points represent a linear or circular pattern, in positions converted
        /// to mm.
        /// </summary>
        private static PatternType DetectPatternType(
            object source, List<object> copies,
            ISketch sketch = null)
        {
            var sourcePos = ToMm(Geometry.GetEntityPosition(source));
            if (!sourcePos.HasValue)
                return PatternType.Linear;

            var points = new List<(double X, double Y)> { sourcePos.Value };
            foreach (var copy in copies)
            {
                var pos = ToMm(Geometry.GetEntityPosition(copy));
                if (!pos.HasValue)
                    return PatternType.Linear;
                points.Add(pos.Value);
            }

            // With a single copy there are only two points, which are trivially collinear and fit
            // no unique circle, so the geometric tests are skipped. Points are checked for
            // collinearity first because a straight row has no finite circle.
            if (copies.Count >= 2)
            {
                // The 0.1 tolerance applies to the mm positions built above.
                if (Geometry.ArePointsCollinear(points, SwConstants.PATTERN_POSITION_EPSILON_MM))
                    return PatternType.Linear;

                var center = Geometry.FindCircleCenter(points);
                if (center.HasValue && Geometry.ArePointsOnCircle(points, center.Value, SwConstants.PATTERN_POSITION_EPSILON_MM))
                    return PatternType.Circular;
            }

            // The instances aren't all on a common radius; only the sketch's pattern-center
            // point says whether it is circular.
            if (sketch != null)
            {
                // Reached when there is one copy, when no common circle fits, or when the points
                // are off the fitted circle; a centre point found in the sketch makes the group
                // circular.
                var center = Geometry.FindPatternCenterPoint(sketch, points);
                if (center.HasValue)
                {
                    Log.Debug($"Pattern center at ({center.Value.X:F2}, {center.Value.Y:F2})mm - CIRCULAR");
                    return PatternType.Circular;
                }
            }

            return PatternType.Linear;
        }

        /// <summary>
        /// Read a linear pattern group as a rectangular_pattern constraint.
        /// </summary>
        private static dynamic ReadLinearPatternGroup(
            SketchContext context, EntityCache cache,
            object source, List<object> copies, int index)
        {
            // Every member must already have a design object; a single uncached copy makes the
            // whole group unbuildable rather than a shorter pattern.
            var designSource = GetCachedDesignObject(context, cache, source);
            if (designSource == null)
            {
                Log.Debug("Linear pattern source not found in cache");
                return null;
            }

            var designCopies = new List<object>();
            foreach (var copy in copies)
            {
                var designCopy = GetCachedDesignObject(context, cache, copy);
                if (designCopy != null)
                    designCopies.Add(designCopy);
            }

            if (designCopies.Count != copies.Count)
            {
                Log.Debug($"Only {designCopies.Count} of {copies.Count} linear pattern copies are in the cache");
                return null;
            }

            var sourcePos = ToMm(Geometry.GetEntityPosition(source));
            if (!sourcePos.HasValue)
            {
                Log.Debug("Could not get position for linear pattern source");
                return null;
            }

            var firstCopyPos = ToMm(Geometry.GetEntityPosition(copies[0]));
            if (!firstCopyPos.HasValue)
            {
                Log.Debug("Could not get position for first copy");
                return null;
            }

            // Spacing and direction come from the seed and copies[0] alone. Example: seed (0,0) mm
            // and first copy (10,0) mm give a distance of 10 and a direction line along +X; with
            // three copies the quantity is 4.
            var dx = firstCopyPos.Value.X - sourcePos.Value.X;
            var dy = firstCopyPos.Value.Y - sourcePos.Value.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);

            // Rejects a first copy that coincides with the seed, which would give a zero spacing
            // and a degenerate direction line.
            if (distance < SwConstants.PATTERN_MIN_SPACING_MM)
            {
                Log.Debug($"Pattern spacing too small: {distance}mm");
                return null;
            }

            // The direction runs from the seed to the first copy; the quantity is the seed
            // plus every copy.
            var direction = PatternDirectionLine(sourcePos.Value, firstCopyPos.Value, index);
            var quantity = 1 + designCopies.Count;

            // PyList and PyObject conversions below need the Python GIL held.
            using (Py.GIL())
            {
                var designSeeds = new PyList();
                designSeeds.Append((PyObject)designSource);

                var designChildren = new PyList();
                foreach (dynamic copy in designCopies)
                    designChildren.Append((PyObject)copy);

                dynamic spec = _design.LinearPatternSpec(quantity: quantity, distance: distance, symmetric: false, direction: direction);
                // The second axis of the rectangular pattern is a single row with no spacing and
                // no direction, so the grid is one-dimensional.
                dynamic anchor = _design.LinearPatternSpec(quantity: 1, distance: 0.0, symmetric: false, direction: null);

                // Every child starts unsuppressed.
                var childSuppressed = UnsuppressedFlags(quantity);

                // Kept distinct from the pattern_{index}_dir_* ids used by the direction line of
                // the same pattern.
                var patternId = $"pattern_{index}";
                var designPattern = _design.RectangularPatternConstraint(
                    id: patternId,
                    parents: designSeeds,
                    children: designChildren,
                    suppressed: childSuppressed,
                    distance_type: _design.PatternDistanceType.SPACING,
                    first: spec,
                    second: anchor
                );

                return designPattern;
            }
        }

        /// <summary>
        /// Read a circular pattern group. The instance count is the seed plus every copy;
        /// the center is fitted from the member positions.
        /// </summary>
        private static dynamic ReadCircularPatternGroup(
            SketchContext context, EntityCache cache,
            object source, List<object> copies, int index,
            dynamic designSketch, ISketch sketch = null)
        {
            Log.Debug($"CircularPattern: {source?.GetType().Name}, {copies.Count} copies");

            // Same all-or-nothing cache rule as the linear reader: any uncached copy returns null
            // before anything is added to the sketch.
            var designSource = GetCachedDesignObject(context, cache, source);
            if (designSource == null)
            {
                Log.Debug($"Circular pattern source not in cache ({source?.GetType().Name})");
                return null;
            }
            Log.Debug($"Found design source: {designSource}");

            var designCopies = new List<object>();
            foreach (var copy in copies)
            {
                var designCopy = GetCachedDesignObject(context, cache, copy);
                if (designCopy != null)
                {
                    designCopies.Add(designCopy);
                    Log.Debug($"Found design copy: {designCopy}");
                }
                else
                {
                    Log.Debug($"Copy not found in cache (type: {copy?.GetType().Name})");
                }
            }

            if (designCopies.Count != copies.Count)
            {
                Log.Debug($"Only {designCopies.Count} of {copies.Count} circular pattern copies are in the cache");
                return null;
            }

            Log.Debug($"Found {designCopies.Count} children for circular pattern");

            // All positions in mm past this point.
            var sourcePos = ToMm(Geometry.GetEntityPosition(source));
            if (!sourcePos.HasValue)
            {
                Log.Debug("Could not get position for circular pattern source");
                return null;
            }

            // A copy with no position is skipped here rather than failing, so the position count
            // can be smaller than the seed plus copies.
            var positions = new List<(double X, double Y)> { sourcePos.Value };
            foreach (var copy in copies)
            {
                var pos = ToMm(Geometry.GetEntityPosition(copy));
                if (pos.HasValue)
                    positions.Add(pos.Value);
            }

            // Fit the radius ourselves; only when it fails, or the positions lie off the fitted
            // circle, does the sketch's pattern-center point rescue (as DetectPatternType decides).
            var center = Geometry.FindCircleCenter(positions);
            // Returns null before the GIL block if no centre is found, so a null result never
            // leaves a centre Point in the sketch.
            if ((!center.HasValue || !Geometry.ArePointsOnCircle(positions, center.Value, SwConstants.PATTERN_POSITION_EPSILON_MM)) && sketch != null)
            {
                var sketchCenter = Geometry.FindPatternCenterPoint(sketch, positions);
                if (sketchCenter.HasValue)
                    Log.Debug($"Pattern center at ({sketchCenter.Value.X:F2}, {sketchCenter.Value.Y:F2})mm");
                center = sketchCenter ?? center;
            }
            if (!center.HasValue)
            {
                Log.Debug("Could not find center for circular pattern");
                return null;
            }

            var centerX = center.Value.X;
            var centerY = center.Value.Y;

            // Angles are measured relative to the seed, so the seed sits at exactly 0 and sorts
            // first.
            var dx = positions[0].X - centerX;
            var dy = positions[0].Y - centerY;
            var firstAngle = Math.Atan2(dy, dx);

            var angles = new List<double>();
            foreach (var (positionX, positionY) in positions)
            {
                var offsetX = positionX - centerX;
                var offsetY = positionY - centerY;
                var angle = Math.Atan2(offsetY, offsetX) - firstAngle;
                // The C# remainder keeps the sign of the dividend, so adding 2π and taking the
                // remainder again maps every angle into [0, 2π). Example: −π/2 becomes 3π/2.
                angle = (angle % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                angles.Add(angle);
            }

            angles.Sort();

            var angleDiffs = new List<double>();
            for (int i = 1; i < angles.Count; i++)
                angleDiffs.Add(angles[i] - angles[i - 1]);

            // Closing gap from the last instance back around to the seed, so the gaps always sum
            // to 2π.
            var lastToFirst = 2 * Math.PI - angles[angles.Count - 1] + angles[0];
            angleDiffs.Add(lastToFirst);

            // Example: four instances give π/2 per gap when they are evenly spread around the full
            // circle.
            var expectedSpacing = 2 * Math.PI / angles.Count;

            // Symmetric here means every cyclic gap, the closing one included, matches the even
            // split within 0.01 rad; that is a full 360° pattern.
            bool symmetric = true;
            for (int i = 0; i < angleDiffs.Count; i++)
            {
                if (Math.Abs(angleDiffs[i] - expectedSpacing) > SwConstants.PATTERN_ANGLE_EPSILON_RAD)
                {
                    symmetric = false;
                    break;
                }
            }

            // The instance count is EXACT: seed plus every copy with a position. The gap
            // arithmetic above only decides the sweep angle and symmetry.
            var instanceCount = positions.Count;
            bool totalAngleSymmetric;
            double patternAngle;

            if (symmetric)
            {
                patternAngle = 2 * Math.PI;
                totalAngleSymmetric = true;
            }
            else
            {
                // One gap larger than the rest was the sweep (half-circle); the exceptional
                // gap always appears among the cyclic gaps, so find it as the outlier vs the
                // median rather than assuming its position.
                var sortedDiffs = new List<double>(angleDiffs);
                sortedDiffs.Sort();
                // For an even gap count this takes the lower of the two middle values, so with
                // one copy the small gap is the median and the large one the sweep.
                var medianDiff = sortedDiffs[(sortedDiffs.Count - 1) / 2];

                // Example: instances at 0°, 30°, 60° and 90° give gaps 30, 30, 30 and 270. The
                // median is 30, the 270 gap deviates most, and the pattern angle is 360 − 270 =
                // 90°.
                double largestDeviation = 0;
                int sweepGapIndex = 0;
                for (int i = 0; i < angleDiffs.Count; i++)
                {
                    var deviation = Math.Abs(angleDiffs[i] - medianDiff);
                    if (deviation > largestDeviation)
                    {
                        largestDeviation = deviation;
                        sweepGapIndex = i;
                    }
                }

                patternAngle = 2 * Math.PI - angleDiffs[sweepGapIndex];

                // The remaining gaps must all match for the instances to be evenly spaced.
                totalAngleSymmetric = true;
                // Negative sentinel: the first non-sweep gap becomes the reference and every later
                // gap is compared with it.
                double referenceGap = -1;
                for (int i = 0; i < angleDiffs.Count; i++)
                {
                    if (i == sweepGapIndex)
                        continue;
                    if (referenceGap < 0)
                    {
                        referenceGap = angleDiffs[i];
                    }
                    else if (Math.Abs(angleDiffs[i] - referenceGap) > SwConstants.PATTERN_ANGLE_EPSILON_RAD)
                    {
                        totalAngleSymmetric = false;
                        break;
                    }
                }
            }

            Log.Debug($"Circular: {instanceCount} instances, " +
                      $"angle={patternAngle * 180 / Math.PI:F1}°, " +
                      $"center=({centerX:F2}, {centerY:F2})mm, " +
                      $"sym={totalAngleSymmetric}");

            using (Py.GIL())
            {
                var designSeeds = new PyList();
                designSeeds.Append((PyObject)designSource);

                var designChildren = new PyList();
                foreach (dynamic copy in designCopies)
                    designChildren.Append((PyObject)copy);

                // Create the center point for the circular pattern; it is added to the
                // sketch before the constraint that references it.
                dynamic designCenter = _design.Point(id: CircularCenterId(index), x: centerX, y: centerY, z: 0.0);
                // Added before the constraint is built, so a failure in the constructor below
                // leaves only this point to clean up.
                designSketch.add(designCenter);

                // Every child starts unsuppressed.
                var childSuppressed = UnsuppressedFlags(instanceCount);

                var patternId = $"circular_pattern_{index}";
                // Quantity counts the seed; the angle is in radians, 2π for a full ring or the
                // span left after removing the sweep gap.
                var designPattern = _design.CircularPatternConstraint(
                    id: patternId,
                    parents: designSeeds,
                    children: designChildren,
                    suppressed: childSuppressed,
                    center: designCenter,
                    quantity: instanceCount,
                    angle: patternAngle,
                    symmetric: totalAngleSymmetric
                );

                return designPattern;
            }
        }

        /// <summary>
        /// Design id of the center Point a circular pattern references.
        /// </summary>
        internal static string CircularCenterId(int patternIndex) =>
            $"circular_pattern_{patternIndex}_center";

        /// <summary>
        /// The row's direction line: a construction Line from the seed to copy 1.
        /// </summary>
        private static dynamic PatternDirectionLine(
            (double X, double Y) seed, (double X, double Y) firstCopy, int patternIndex)
        {
            // Takes its own GIL because the linear reader calls it outside its GIL block.
            using (Py.GIL())
            {
                // The points and line are only created and returned here. Nothing is added to the
                // sketch; the line is referenced by the pattern spec.
                dynamic start = _design.Point(
                    id: $"pattern_{patternIndex}_dir_start", x: seed.X, y: seed.Y, z: 0.0);
                dynamic end = _design.Point(
                    id: $"pattern_{patternIndex}_dir_end", x: firstCopy.X, y: firstCopy.Y, z: 0.0);
                return _design.Line(id: $"pattern_{patternIndex}_dir_line",
                    start: start, end: end, construction: true);
            }
        }

        /// <summary>
        /// Get the actual designer object (with ID) from the cache.
        /// Delegates to the shared SwFrom.GetCachedDesignObject helper.
        /// </summary>
        private static dynamic GetCachedDesignObject(
            SketchContext context, EntityCache cache, object swEntity)
        {
            // A null result means the entity has no cached design object, which both readers treat
            // as a group that cannot be rebuilt.
            return SwFrom.GetCachedDesignObject(context, cache, swEntity);
        }
    }
}
