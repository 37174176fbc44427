/*
 * Turns the dimensions of a Python-held design sketch into native SolidWorks sketch dimensions.
 * CreateSketchDimensions takes the GIL, walks the Python dimension collection and passes each
 * entry to SwRegistry.ToSw, counting successes and skipping failures. ApplyDimension clears the
 * selection, selects the given entities through SelectEntity, creates a display dimension and then
 * checks and sets its drive state and value. FindLineBetween looks for an existing sketch line by
 * its endpoints. The two scope structs change SketchManager or application settings in their
 * constructors and put the captured values back in Dispose, so they belong in using blocks.
 */
using System;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SwSketch = SolidWorks.Interop.sldworks.Sketch;

namespace Fennetec.Addin.SW.Conversion
{
    public static partial class SwTo
    {
        /// <summary>
        /// Apply each entry of <c>designSketch.dimensions</c> through the registry,
        /// with the dimension value prompt suppressed while they are added.
        /// </summary>
        static void CreateSketchDimensions(dynamic designSketch, SketchContext context, EntityCache cache)
        {
            // Python.NET needs the GIL for every touch of the dynamic Python objects below,
            // including the attribute reads inside the loop.
            using (Py.GIL())
            {
                // The values are copied into a Python list so len and the loop both work on one
                // snapshot; an empty collection returns before any preference is changed.
                dynamic items = Builtins.list(designSketch.dimensions.values());
                int count = Builtins.len(items);
                if (count == 0)
                    return;
                // The dimension-value prompt is suppressed only when an application object exists;
                // a null disposable is skipped by using, and the preference is restored when the
                // block exits, even after a rethrown exception.
                Log.Debug($"Applying {count} dimensions...");

                using IDisposable? suppress = context.App is null
                    ? null
                    : new SuppressDimensionDialogScope(context.App);

                int applied = 0;
                foreach (dynamic dim in items)
                {
                    // Type name and id are read outside the try so the catch block can log them; a
                    // failure while reading them escapes the loop.
                    string dimType = dim.__class__.__name__;
                    string dimId = (string)dim.id;
                    try
                    {
                        // Only a boxed true counts as applied; false, null or any non-bool result
                        // takes the "Could not apply" branch.
                        if (SwRegistry.ToSw(dim, context, cache) is bool ok && ok)
                        {
                            applied++;
                            Log.Debug($"Applied {dimType}: {dimId}");
                        }
                        else
                        {
                            Log.Debug($"Could not apply {dimType}: {dimId}");
                        }
                    }
                    catch (NotSupportedException)
                    {
                        // NotSupportedException propagates to the caller, while every other
                        // exception only skips that one dimension.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"Error applying {dimType} {dimId}: {ex.Message}");
                    }
                }
                // Example: with 5 dimensions, one returning false and one throwing, this logs
                // "Applied 3/5".
                Log.Debug($"Applied {applied}/{count} dimensions");
            }
        }

        /// <summary>Find an existing line whose endpoints match <paramref name="a"/> and <paramref name="b"/>.</summary>
        static SketchLine? FindLineBetween(SketchPoint? a, SketchPoint? b, SketchContext context)
        {
            // Reference equality catches the case where the caller holds the very point object the
            // line uses.
            bool SameObject(SketchPoint p, SketchPoint q) => ReferenceEquals(p, q);
            // Only X and Y are compared, each within PointMatchToleranceM; Z is ignored.
            bool SamePosition(SketchPoint p, SketchPoint q) =>
                Math.Abs(p.X - q.X) < PointMatchToleranceM &&
                Math.Abs(p.Y - q.Y) < PointMatchToleranceM;

            if (a is null || b is null)
                return null;

            // If the sketch is not a SolidWorks sketch or returns no array, segments is null and
            // no line is found.
            object?[]? segments = (context.Sketch as SwSketch)?.GetSketchSegments() as object[];
            SketchLine? Find(Func<SketchPoint, SketchPoint, bool> same)
            {
                if (segments is null) return null;
                foreach (object? seg in segments)
                {
                    if (seg is not SketchLine line) continue;
                    if (line.GetStartPoint2() is not SketchPoint startPoint) continue;
                    if (line.GetEndPoint2() is not SketchPoint endPoint) continue;
                    // Both orientations match, so a line drawn from b to a is returned as well.
                    if ((same(startPoint, a) && same(endPoint, b)) ||
                        (same(startPoint, b) && same(endPoint, a)))
                        return line;
                }
                return null;
            }
            // Identity is tried over all segments first, so an exact match wins over a line whose
            // endpoints are merely close.
            return Find(SameObject) ?? Find(SamePosition);
        }

        /// <summary>Select a sketch segment or point; <paramref name="append"/> to extend current selection.</summary>
        static bool SelectEntity(object? entity, bool append)
        {
            // Any object other than a segment or point, including null, makes selection fail.
            if (entity is SketchSegment seg)
                return seg.Select4(append, null);
            if (entity is SketchPoint point)
                return point.Select4(append, null);
            return false;
        }

        /// <summary>
        /// Select <paramref name="entities"/>, call <c>AddDimension2</c> (or
        /// <paramref name="addDimension"/>, e.g. horizontal/vertical), mark the result
        /// driven when <paramref name="isDriving"/> is false, and set the target value
        /// for a driving dimension outside a trial. <paramref name="postCreate"/> runs once the
        /// <c>DisplayDimension</c> exists. Returns null when selection fails, no dimension
        /// is created or its drive state differs from the one wanted.
        /// </summary>
        static object? ApplyDimension(
            object?[] entities,
            (double x, double y, double z) textPos,
            double targetValue,
            bool isDriving,
            SketchContext context,
            Func<(double x, double y, double z), SketchContext, DisplayDimension?>? addDimension = null,
            Action<DisplayDimension>? postCreate = null
        )
        {
            // Clearing first means the first entity replaces the selection and later ones append
            // to it.
            context.Doc.ClearSelection2(true);
            bool appendSelection = false;
            foreach (object? entity in entities)
            {
                bool selected = SelectEntity(entity, appendSelection);
                if (!selected)
                {
                    Log.Info($"ApplyDimension: could not select {entity?.GetType().Name ?? "null"}");
                    return null;
                }
                appendSelection = true;
            }

            // Used only for the log message.
            string swCall = addDimension is null ? "AddDimension2" : "the converter's own creator";
            Log.Info($"ApplyDimension: {swCall}");
            DisplayDimension? created = addDimension is not null
                ? addDimension(textPos, context)
                : context.Doc.AddDimension2(textPos.x, textPos.y, textPos.z) as DisplayDimension;
            if (created is null)
            {
                Log.Info("ApplyDimension: SolidWorks returned no dimension");
                return null;
            }
            // postCreate runs before the drive-state check, so it also runs on dimensions that are
            // rejected below.
            postCreate?.Invoke(created);

            // If no Dimension is returned, the drive check and value setting are skipped and the
            // display dimension is still returned.
            Dimension? dim = created.GetDimension2(0);
            if (dim is not null)
            {
                // Only a wanted driven dimension is switched here; a dimension created driven when
                // driving was wanted is left as is and rejected below.
                if (!isDriving && dim.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriven)
                {
                    dim.DrivenState = (int)swDimensionDrivenState_e.swDimensionDriven;
                }
                bool wantedDriving = isDriving;
                // Any state other than driven counts as driving.
                bool actuallyDriving = dim.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriven;
                if (wantedDriving != actuallyDriving)
                {
                    Log.Info($"ApplyDimension: created {(actuallyDriving ? "driving" : "driven")}, wanted {(wantedDriving ? "driving" : "driven")}");
                    context.Doc.ClearSelection2(true);
                    return null;
                }

                // In a trial the value is not set, so the dimension keeps the size of the current
                // geometry; SystemValue uses system units.
                if (isDriving && !context.Trial)
                    dim.SystemValue = targetValue;
            }

            context.Doc.ClearSelection2(true);
            return created;
        }

        /// <summary>
        /// Adds sketch entities straight to the database without displaying them while
        /// a sketch is built; restores <c>AddToDB</c>/<c>DisplayWhenAdded</c> on dispose.
        /// </summary>
        private readonly struct BatchModeScope : IDisposable
        {
            readonly SketchManager _mgr;
            readonly bool _originalAddToDB;
            readonly bool _originalDisplayWhenAdded;

            public BatchModeScope(SketchManager mgr)
            {
                _mgr = mgr;
                // The original values are captured before they are changed, so Dispose restores
                // the caller's settings.
                _originalAddToDB = mgr.AddToDB;
                _originalDisplayWhenAdded = mgr.DisplayWhenAdded;
                // AddToDB writes entities straight to the sketch database and DisplayWhenAdded off
                // skips drawing each one as it is added.
                mgr.AddToDB = true;
                mgr.DisplayWhenAdded = false;
            }

            public void Dispose()
            {
                // Restores the values captured in the constructor.
                _mgr.AddToDB = _originalAddToDB;
                _mgr.DisplayWhenAdded = _originalDisplayWhenAdded;
            }
        }

        /// <summary>
        /// Sets <c>swInputDimValOnCreate = false</c> and restores the original
        /// value on dispose.
        /// </summary>
        /// <example>
        /// <code><![CDATA[
        /// using (new SwTo.SuppressDimensionDialogScope(app))
        /// {
        ///     // add driving dimensions - SolidWorks shows no dialog
        /// }
        /// // the original preference is restored here
        /// ]]></code>
        /// </example>
        internal readonly struct SuppressDimensionDialogScope : IDisposable
        {
            readonly ISldWorks _app;
            readonly bool _original;

            public SuppressDimensionDialogScope(ISldWorks app)
            {
                _app = app;
                // The current toggle is read before it is turned off, so Dispose restores the
                // user's own setting rather than forcing it on.
                _original = app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate);
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate, false);
            }

            public void Dispose()
            {
                // The captured value is written back whether it was true or false.
                _app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate, _original);
            }
        }
    }
}
