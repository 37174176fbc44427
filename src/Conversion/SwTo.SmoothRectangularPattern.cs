/*
 * Converts Python constraint objects into SolidWorks sketch operations: smooth constraints and
 * rectangular patterns. Each converter holds the Python GIL while it reads the constraint's
 * attributes and calls into SolidWorks. Each one returns an object result. A smooth constraint
 * converts its two curves and hands them to SelectAndConstrain with a relation name. A pattern
 * constraint reads counts, spacings and directions, selects its parents, runs the step-and-repeat,
 * then clears the document selection.
 */
using Fennetec.Addin.SW;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Converts Python sketch constraint objects to SolidWorks API operations.
    /// Converters are static methods marked with [SwTo("TypeName")].
    /// </summary>
    public static partial class SwTo
    {
        // ------------------------------------------------------------------
        // Constraint-specific methods (dispatched by type via SwToAttribute)
        // ------------------------------------------------------------------

        [SwTo("SmoothConstraint")]
        private static object CreateSmoothConstraint(dynamic constraint, SketchContext context, EntityCache cache)
        {
            // The GIL is held for the whole body because every read of the dynamic constraint
            // calls into Python.
            using (Py.GIL())
            {
                // Both curves go through the registry with the same cache that was passed in, so
                // this conversion shares it with the others in the sketch.
                dynamic first  = SwRegistry.ToSw(constraint.first, context, cache);
                dynamic second = SwRegistry.ToSw(constraint.second, context, cache);
                dynamic smoothType = constraint.smooth_type;
                // Only a smooth type named "G3" selects torsion continuity. A missing smooth_type,
                // or any other name such as "G2", falls back to SG_EQUALCURVATURE.
                bool isG3 = false;
                if (smoothType != null)
                {
                    string smoothName = smoothType.name.ToString();
                    isG3 = smoothName == "G3";
                }
                string swSmooth = isG3 ? SG_TORSIONCONTINUITY : SG_EQUALCURVATURE;
                Log.Debug("Applying smooth constraint: " + swSmooth);
                return SelectAndConstrain(new dynamic[]{ first, second }, swSmooth, context);
            }
        }

        [SwTo("MergeConstraint")]
        private static object CreateMergeConstraint(dynamic constraint, SketchContext context, EntityCache cache)
        {
            return false;
        }

        [SwTo("PierceThroughConstraint")]
        private static object CreatePierceThroughConstraint(dynamic constraint, SketchContext context, EntityCache cache)
        {
            return false;
        }

        [SwTo("FixConstraint")]
        private static object CreateFixConstraint(dynamic constraint, SketchContext context, EntityCache cache)
        {
            return false;
        }

        [SwTo("RectangularPatternConstraint")]
        private static object CreateRectangularPatternConstraint(dynamic constraint, SketchContext context, EntityCache cache)
        {
            
            // The GIL stays held across the SolidWorks call as well, since the parents are still
            // Python objects when they are selected.
            using (Py.GIL())
            {
                dynamic first      = constraint.first;
                dynamic second     = constraint.second;

                // The first direction supplies the row count and spacing, and the second supplies
                // the column count and spacing. They are passed to the step-and-repeat in that
                // order.
                int rowCount    = (int)first.quantity;
                int columnCount = (int)second.quantity;
                double firstSpacingMm  = (double)first.distance;
                double secondSpacingMm = (double)second.distance;

                double rowAngle = DirectionAngle( first, 0.0 );
                // The column angle is computed with the row angle plus a quarter turn as its
                // second argument. For example, a row angle of 0 gives π/2.
                double columnAngle = DirectionAngle( second, rowAngle + Math.PI/2.0 );

                // If parents is missing or is not a PyObject, the method returns false before
                // anything is selected.
                var parentsAttr = constraint.parents as PyObject;
                if (parentsAttr == null)
                {
                    Log.Debug("Pattern constraint has null parents");
                    return false;
                }
                int parentCount = (int)Builtins.len(parentsAttr);

                Log.Debug($"Applying pattern: {rowCount}x{columnCount}, " +
                          $"spacing={firstSpacingMm}x{secondSpacingMm}mm, " +
                          $"angle={rowAngle * 180.0 / Math.PI}°, {parentCount} parents");

                // The parents must be selected first, because CreateLinearSketchStepAndRepeat
                // patterns the current selection.
                bool selected = SelectParents(parentsAttr, context, cache);
                if (!selected)
                {
                    Log.Debug("No parent entities could be selected for pattern");
                    return false;
                }

                double firstSpacingM = ToMeters(firstSpacingMm);
                double secondSpacingM = ToMeters(secondSpacingMm);

                bool ok = context.SketchManager.CreateLinearSketchStepAndRepeat(
                    rowCount, columnCount,
                    firstSpacingM, secondSpacingM,
                    rowAngle,
                    columnAngle,
                    "",
                    false,
                    false,
                    false,
                    false,
                    false
                );

                // The selection is cleared whether or not the pattern succeeded, so the next
                // converter starts with nothing selected.
                context.Doc.ClearSelection2(true);

                if (ok)
                    Log.Debug($"Created linear pattern: {rowCount}x{columnCount}");
                else
                    Log.Debug("CreateLinearSketchStepAndRepeat failed");

                return ok;
            }
        }

    }
}
