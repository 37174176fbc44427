/*
 * Turns the constraints of a Python sketch model into SolidWorks sketch relations.
 * CreateSketchConstraints walks the model's constraints and hands each one to SwRegistry.ToSw,
 * counting those that return true. ConstrainOne and ConstrainTwo convert their Python entities
 * through the same registry. SelectAndConstrain then selects those entities and applies a relation
 * by its constraint string. All these methods share the document's single selection, and each
 * clears it before selecting.
 */
using System;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW;
using Python.Runtime;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwTo
    {
        // ── Constraint conversion ────────────────────────────────────────────

        /// <summary>
        /// Convert parsed Python constraint objects into SolidWorks sketch relations.
        /// </summary>
        private static void CreateSketchConstraints(dynamic designSketch, SketchContext context, EntityCache cache)
        {
            // Every Python object access below needs the GIL, so it is held until the loop ends.
            using (Py.GIL())
            {
                // Copies the constraint dict's values into a list so it can be counted and
                // iterated; an empty dict logs 0/0.
                dynamic constraints = Builtins.list(designSketch.constraints.values());
                int count = Builtins.len(constraints);
                Log.Debug($"Applying {count} constraints...");
                
                int applied = 0;
                foreach (dynamic constraint in constraints)
                {
                    string type = constraint.__class__.__name__;
                    try
                    {
                        object result = SwRegistry.ToSw(constraint, context, cache);
                        // Only a boxed true counts as applied; false, null or any other result is
                        // logged as not applied. For example, five constraints with one returning
                        // false log "Applied 4/5".
                        if (result is bool ok && ok)
                            applied++;
                        else
                            Log.Debug($"Could not apply {type}");
                    }
                    catch (NotSupportedException)
                    {
                        // Rethrown so an unsupported type stops the whole pass, while any other
                        // exception only skips that constraint.
                        throw;  // Fail explicit for unsupported types
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"Error applying {type}: {ex.Message}");
                    }
                }
                Log.Debug($"Applied {applied}/{count} constraints");
            }
        }

        private static bool SelectParents(dynamic parentsList, SketchContext context, EntityCache cache)
        {
            context.Doc.ClearSelection2(true);
            bool anySelected = false;

            foreach (dynamic parent in parentsList)
            {
                string entityId = (string)parent.id;
                object swEntity = cache.GetSwEntity(entityId);
                if (swEntity != null)
                {
                    // Only sketch segments are selected; ids missing from the cache or mapping to
                    // other kinds are skipped, giving false if no segment was found.
                    if (swEntity is SketchSegment seg)
                    {
                        seg.Select4(true, null);
                        anySelected = true;
                    }
                }
            }
            return anySelected;
        }

        private static object ConstrainOne(dynamic entity, string constraintString, SketchContext context, EntityCache cache)
        {
            object swEntity = SwRegistry.ToSw(entity, context, cache);
            return SelectAndConstrain(new object[]{swEntity}, constraintString, context);
        }

        private static object ConstrainTwo(dynamic first, dynamic second, string constraintString, 
                                           SketchContext context, EntityCache cache)
        {
            object swFirst = SwRegistry.ToSw(first, context, cache);
            object swSecond = SwRegistry.ToSw(second, context, cache);
            return SelectAndConstrain(new object[]{swFirst, swSecond}, constraintString, context);
        }

        private static bool SelectAndConstrain(object[] entities, 
                                                string constraintString, SketchContext context)
        {
            if (entities == null || entities.Length == 0) return false;
            context.Doc.ClearSelection2(true);
            foreach (var e in entities)
            {
                // Stops at the first entity that cannot be selected, so no relation is added.
                if (!SelectEntity(e, true))
                    return false;
            }
            // Applies the relation to the current selection; the true returned after it only means
            // every entity was selected.
            context.Doc.SketchAddConstraints(constraintString);
            // Clears again so the next relation starts from an empty selection.
            context.Doc.ClearSelection2(true);
            return true;
        }
    }
}
