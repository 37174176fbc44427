/*
 * Turns circular-pattern and offset constraints, read from Python objects while holding the GIL,
 * into SolidWorks sketch operations. Each handler reads the constraint's values and parent list,
 * selects the parents through SelectParents, runs the SketchManager call, clears the selection and
 * returns a bool boxed as object. The circular handler takes the radius and start angle from where
 * the first parent sits in SolidWorks relative to the pattern center. For open-arc patterns whose
 * step is larger than an even split of a full turn, it then edits the new pattern using the
 * parents' segment names.
 */
using System;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Python.Runtime;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Design model → SolidWorks conversion
    /// </summary>
    public static partial class SwTo
    {
        #region Pattern Constraints

        /// <summary>
        /// Creates a SolidWorks Circular Pattern from a design CircularPatternConstraint.
        /// Handles both open arcs and full circles (360 degrees).
        ///
        /// The radius and start angle are taken from the SW geometry of the
        /// first parent entity relative to the pattern center.
        ///
        /// API: SketchManager.CreateCircularSketchStepAndRepeat
        /// </summary>
        [SwTo("CircularPatternConstraint")]
        private static object CreateCircularPatternConstraint(
            dynamic constraint,
            SketchContext context,
            EntityCache cache)
        {
            // The constraint is a dynamic Python object, so every attribute read, len call and
            // index below must stay inside this GIL block.
            using (Py.GIL())
            {
                // The angle is in radians, as the log below shows by converting it to degrees with
                // 180/π.
                int quantity = (int)constraint.quantity;
                double totalAngle = (double)constraint.angle;
                bool symmetric = (bool)constraint.symmetric;

                // First, get the center position from Python
                (double cx, double cy, _) = ((double, double, double))PointToMeters2D(constraint.center);

                // Get parents
                PyObject parents = constraint.parents as PyObject;
                // The `as` cast yields null when parents is not a PyObject, and the constraint is
                // then rejected before anything is selected.
                if (parents == null)
                {
                    Log.Debug("Circular pattern constraint has null parents");
                    return false;
                }
                int parentCount = (int)Builtins.len(parents);

                // Calculate spacing (angle per instance)
                double spacing;
                // In symmetric mode the full turn is split evenly and totalAngle is ignored;
                // quantity 6 gives π/3 (60°).
                if (symmetric)
                {
                    spacing = (2 * Math.PI) / quantity;
                }
                else
                {
                    // In open mode the first and last instances sit at the two ends of totalAngle;
                    // π/2 with quantity 4 gives π/6 (30°), and a quantity of 1 or less gives 0
                    // rather than dividing by zero.
                    spacing = quantity > 1 ? totalAngle / (quantity - 1) : 0;
                }

                // These stay zero when no parent, cached entity or position is found, which the
                // radius check below catches.
                double arcRadius = 0;
                double arcStartAngle = 0;

                // First parent is the entity being patterned
                if (parentCount > 0)
                {
                    // Only the first parent supplies geometry; the other parents are used only for
                    // selection and naming.
                    dynamic firstParent = parents[0];
                    string entityId = (string)firstParent.id;

                    object firstEntity = cache.GetSwEntity(entityId);
                    if (firstEntity != null)
                    {
                        // Get the actual position from SW geometry
                        (double x, double y)? swPos = Geometry.GetEntityPosition(firstEntity);
                        if (swPos.HasValue)
                        {
                            // Calculate radius and start angle from SW's entity
                            double dx = swPos.Value.x - cx;
                            double dy = swPos.Value.y - cy;
                            // The radius is the straight-line distance in meters from the pattern
                            // center to the entity's position.
                            arcRadius = Math.Sqrt(dx * dx + dy * dy);

                            // Start angle is measured from center to the entity
                            arcStartAngle = Math.Atan2(-dy, -dx);
                            // Atan2 returns values in (−π, π], so this shift keeps the start angle
                            // in [0, 2π).
                            if (arcStartAngle < 0)
                                arcStartAngle += 2 * Math.PI;
                        }
                    }
                }

                // Note: We don't modify the parent entity - it remains in place.
                // The pattern creates instances at the specified spacing.

                if (arcRadius < PointMatchToleranceM)
                {
                    // A radius below the tolerance also covers an entity lying on the center,
                    // where no direction can be derived.
                    Log.Debug("Could not calculate arc radius for circular pattern");
                    return false;
                }

                Log.Debug($"Applying circular pattern: quantity={quantity}, totalAngle={totalAngle * 180 / Math.PI}°, " +
                              $"spacing={spacing * 180 / Math.PI}°, center=({UnitConverter.ToMm(cx):F2}, {UnitConverter.ToMm(cy):F2})mm, " +
                              $"radius={UnitConverter.ToMm(arcRadius):F2}mm, {parentCount} parents");

                // Select parent entities for the pattern
                if (!SelectParents(parents, context, cache))
                {
                    // This is reached only after a usable radius has been found, so a failed
                    // selection is the remaining cause.
                    Log.Debug("No parent entities could be selected for circular pattern");
                    return false;
                }

                // Create the circular sketch step and repeat
                bool success = context.SketchManager.CreateCircularSketchStepAndRepeat(
                    arcRadius,
                    arcStartAngle,
                    quantity,
                    spacing,
                    true,
                    "",
                    false,
                    false,
                    false
                );

                // Clear selection after pattern creation
                context.Doc.ClearSelection2(true);

                // The selection has already been cleared, so a failed creation leaves nothing
                // selected.
                if (!success)
                {
                    Log.Debug("CreateCircularSketchStepAndRepeat failed");
                    return false;
                }

                Log.Debug($"Created circular pattern: {quantity} instances");

                // For open arc patterns, edit the pattern to use the correct spacing
                double evenSpacing = (2 * Math.PI) / quantity;
                // The edit runs only for open patterns whose step beats the even split by more
                // than 0.001 rad; 270° with quantity 3 gives a 135° step against 120°, so it is
                // edited.
                if (!symmetric && spacing > evenSpacing + 0.001)
                {
                    // Build instance ID string from the parent segment names
                    StringBuilder instanceIds = new StringBuilder();
                    // Each name gets a trailing underscore, giving for example "Line1_Arc2_";
                    // parents that are not a SketchSegment add nothing.
                    for (int i = 0; i < parentCount; i++)
                    {
                        dynamic parent = parents[i];
                        string entityId = (string)parent.id;
                        SketchSegment seg = cache.GetSwEntity(entityId) as SketchSegment;
                        if (seg != null)
                        {
                            instanceIds.Append(seg.GetName()).Append("_");
                        }
                    }

                    // With no segment names the edit is skipped and the creation result is
                    // returned unchanged.
                    if (instanceIds.Length > 0)
                    {
                        // Edit the circular pattern to fix spacing
                        success = context.SketchManager.EditCircularSketchStepAndRepeat(
                            arcRadius,
                            arcStartAngle,
                            -quantity,
                            spacing,
                            true,
                            "",
                            false,
                            false,
                            true,
                            instanceIds.ToString()
                        );

                        // The edit result replaces the creation result, so a failed edit makes the
                        // whole conversion report false even though the pattern exists.
                        if (success)
                        {
                            Log.Debug($"Edited pattern spacing to {spacing * 180 / Math.PI:F1}°");
                        }
                        else
                        {
                            Log.Debug("EditCircularSketchStepAndRepeat failed");
                        }
                    }
                }

                return success;
            }
        }

        #endregion

        #region Offset Constraints

        /// <summary>
        /// Creates a SolidWorks Offset from a design OffsetConstraint.
        /// Offset creates parallel copies of sketch entities at a specified distance.
        /// API: SketchManager.SketchOffset2
        /// </summary>
        [SwTo("OffsetConstraint")]
        private static object CreateOffsetConstraint(
            dynamic constraint,
            SketchContext context,
            EntityCache cache)
        {
            // The GIL is held for all reads of the Python constraint, including the distance
            // conversion to meters.
            using (Py.GIL())
            {
                // Get the offset distance
                double distance = ToMeters(constraint.distance);

                // Get parent entities (the curves to offset)
                PyObject parents = constraint.parents as PyObject;
                // A missing or non-PyObject parent list is rejected here, and an empty one just
                // below, before anything is selected.
                if (parents == null)
                {
                    Log.Debug("Offset constraint has null parents");
                    return false;
                }
                int parentCount = (int)Builtins.len(parents);

                if (parentCount == 0)
                {
                    Log.Debug("Offset constraint has no parent curves");
                    return false;
                }

                // Check if a dimension exists (to decide whether to add dimensions)
                PyObject dimension = constraint.dimension as PyObject;
                // The dimension counts only when the attribute is a PyObject that is not Python
                // None; the flag is passed as the last argument of SketchOffset2.
                bool hasDimension = dimension != null && !dimension.IsNone();

                // This logs the raw Python distance with an "mm" label, not the converted meters
                // value.
                Log.Debug($"Applying offset constraint: distance={constraint.distance}mm, {parentCount} parent(s), hasDimension={hasDimension}");

                // Select parent entities
                if (!SelectParents(parents, context, cache))
                {
                    Log.Debug("No parent entities could be selected for offset");
                    return false;
                }

                // Create offset
                bool success = context.SketchManager.SketchOffset2(
                    distance,
                    false,
                    true,
                    0,
                    0,
                    hasDimension
                );

                // Clear selection after offset creation
                context.Doc.ClearSelection2(true);

                // The selection is cleared whether or not the offset succeeded.
                if (success)
                {
                    Log.Debug($"Created offset: distance={constraint.distance}mm");
                }
                else
                {
                    Log.Debug("SketchOffset2 failed");
                }

                // The bool from SketchOffset2 is returned boxed as object, matching the circular
                // handler.
                return success;
            }
        }

        #endregion
    }
}
