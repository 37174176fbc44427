/*
 * Converts SolidWorks sketch relations and display dimensions into shared design objects. Methods
 * tagged with SwFrom are handlers keyed by a SolidWorks type and a relation or dimension type
 * code. ReadDimensions walks a sketch feature's display dimensions, passes each to
 * SwRegistry.FromSw and adds every non-null result to the design sketch. Relation handlers resolve
 * their entities through GetCachedDesignObject, so a relation converts only when its entities are
 * already in the cache. Dimension handlers share ReadDimension, which gathers the value, text
 * position, driven flag and name before calling a type-specific core function.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Fennetec.Addin.SW;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// SolidWorks → Shared Design conversion.
    /// </summary>
    public static partial class SwFrom
    {
        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_SYMMETRIC)]
        private static object? ReadSymmetryConstraint(object swObj, SketchContext context, EntityCache cache)
        {
            // The first two definition entities are the mirrored pair and the third is the
            // symmetry line, so fewer than three entities means there is nothing to build.
            var (entities, id) = GetRelationInfo((SketchRelation)swObj);
            if (entities == null || entities.Length < 3) return null;

            var symmetryLine = entities[2] as SketchLine;
            if (symmetryLine == null) return null;

            dynamic designSymmetryLine = GetCachedDesignObject(context, cache, symmetryLine);
            dynamic designFirst = GetCachedDesignObject(context, cache, entities[0]);
            dynamic designSecond = GetCachedDesignObject(context, cache, entities[1]);

            // All three entities must resolve; if any one is missing, the result is null rather
            // than a partial constraint.
            if (designSymmetryLine != null && designFirst != null && designSecond != null)
                 return _design.SymmetryConstraint(first: designFirst, second: designSecond, symmetry_line: designSymmetryLine, id: id);
            return null;
        }

        [SwFrom(typeof(SketchRelation), (int)swConstraintType_e.swConstraintType_COLINEAR)]
        private static object? ReadCollinearConstraint(object swObj, SketchContext context, EntityCache cache)
        {
            // The generic argument limits both curves to SketchLine, and the lambda builds the
            // collinear constraint from the two resolved curves and the relation id.
            return ReadTwoCurveConstraint<SketchLine>(swObj, context, cache,
                (c1, c2, id) => _design.CollinearConstraint(first: c1, second: c2, id: id));
        }

        internal static dynamic? GetCachedDesignObject(SketchContext context, EntityCache cache, object swEntity)
        {
            // Looks the entity object up first, then falls back to a second lookup by its ID
            // string; returns null when neither finds a cached object.
            dynamic cached = cache.GetDesignObject(swEntity);
            if (cached != null) return cached;

            // Final fallback: Try via ID string
            string id = GetId(context.Doc, swEntity);
            return id != null ? cache.GetDesignObject(id) : null;
        }

        internal static List<SketchRelation> SketchRelations(object sketch)
        {
            // Returns an empty list when the object is not a Sketch, the relation manager is null,
            // or the result is not an object array; items that are not SketchRelation are dropped.
            return ((sketch as Sketch)?.RelationManager?.GetRelations((int)swSketchRelationFilterType_e.swAll) as object[])
                ?.OfType<SketchRelation>().ToList() ?? new();
        }

        /// <summary>
        /// Keys each group by its first entity's ID and collects distinct second entities as
        /// copies. For example, relations (A,B), (A,C) and (A,B) give A → [B, C].
        /// </summary>
        internal static Dictionary<string, (object Source, List<object> Copies, HashSet<string> CopyIds)> GroupCopiesBySource(
            SketchContext context, IReadOnlyList<SketchRelation> relations, int relationType)
        {
            var result = new Dictionary<string, (object Source, List<object> Copies, HashSet<string> CopyIds)>();
            foreach (var rel in relations)
            {
                if (rel.GetRelationType() != relationType) continue;
                if (rel.GetDefinitionEntities2() is not object[] entities || entities.Length < 2) continue;

                object entity1 = entities[0];
                object entity2 = entities[1];
                string id1 = GetId(context.Doc, entity1);
                if (string.IsNullOrEmpty(id1)) continue;

                // The group is created before id2 is checked, so a source can end up with an empty
                // copy list.
                if (!result.ContainsKey(id1))
                    result[id1] = (entity1, new List<object>(), new HashSet<string>());

                string id2 = GetId(context.Doc, entity2);
                if (string.IsNullOrEmpty(id2)) continue;

                // The tuple is a copy, but its List and HashSet are shared references, so the adds
                // below update the stored group without writing it back.
                var group = result[id1];
                // The HashSet skips a copy ID that is already present, which keeps duplicate
                // relations from adding the same entity twice.
                if (group.CopyIds.Add(id2))
                    group.Copies.Add(entity2);
            }
            return result;
        }

        // =====================================================================
        // Dimension Reading
        // =====================================================================

        private static void ReadDimensions(
            SketchContext context,
            dynamic designSketch,
            EntityCache cache
        )
        {
            var feature = context.Sketch as Feature;
            // Display dimensions are read through the Feature interface, so a sketch that cannot
            // be cast is logged and skipped entirely.
            if (feature == null)
            {
                Log.Debug("Dimension reading: Could not get sketch as Feature");
                return;
            }

            int dimCount = 0;
            int convertedCount = 0;

            // https://help.solidworks.com/2026/english/api/sldworksapi/solidworks.interop.sldworks~solidworks.interop.sldworks.idisplaydimension_members.html
            // Iterate display dimensions
            var dispDim = feature.GetFirstDisplayDimension() as IDisplayDimension;
            while (dispDim != null)
            {
                dimCount++;
                // Each dimension is converted in its own try block, so one failure is logged and
                // the loop goes on to the next dimension.
                try
                {
                    // A null result means the dimension was not converted, and it is counted as
                    // found but not converted.
                    dynamic result = SwRegistry.FromSw(dispDim, context, cache);
                    if (result != null)
                    {
                        designSketch.add(result);
                        convertedCount++;
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug($"Dimension conversion error: {ex.Message}");
                }

                // The next dimension is fetched relative to the current one, so the loop ends when
                // this call returns null.
                dispDim = feature.GetNextDisplayDimension(dispDim) as IDisplayDimension;
            }

            Log.Debug($"Dimensions: found {dimCount}, converted {convertedCount}");
        }

        private static (IDimension dim, double value, dynamic position, bool isDriving, string name)? GetDimensionInfo(
            IDisplayDimension dispDim)
        {
            // A display dimension with no underlying IDimension returns null, and callers treat
            // that as not converted.
            var dim = dispDim.GetDimension2(0);
            if (dim == null) return null;

            double value = dim.SystemValue;
            bool isDriving = dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriving;
            string name = dim.FullName;
            // The text position may be null; it is passed on unchanged to the core function.
            dynamic? position = ReadTextPosition(dispDim);

            return (dim, value, position, isDriving, name);
        }

        private static dynamic? ReadDimension(
            object swObj, SketchContext context, EntityCache cache,
            Func<SketchContext, EntityCache, IDisplayDimension, double, object?, bool, string, dynamic?> core)
        {
            var dispDim = (IDisplayDimension)swObj;
            var info = GetDimensionInfo(dispDim);
            if (info == null) return null;

            // The IDimension itself is discarded; core functions receive only the extracted values
            // and the display dimension.
            var (_, value, position, isDriving, name) = info.Value;
            return core(context, cache, dispDim, value, position, isDriving, name);
        }

        /// <summary>
        /// All five type codes share the linear core, so any change to it affects every one of
        /// these dimension types.
        /// </summary>
        [SwFrom(typeof(IDisplayDimension), (int)swDimensionType_e.swLinearDimension)]
        [SwFrom(typeof(IDisplayDimension), (int)swDimensionType_e.swHorLinearDimension)]
        [SwFrom(typeof(IDisplayDimension), (int)swDimensionType_e.swVertLinearDimension)]
        [SwFrom(typeof(IDisplayDimension), (int)swDimensionType_e.swDimensionTypeRadialLinear)]
        [SwFrom(typeof(IDisplayDimension), (int)swDimensionType_e.swDimensionTypeDiametricLinear)]
        private static dynamic? ReadLinearDimension(object swObj, SketchContext context, EntityCache cache)
            => ReadDimension(swObj, context, cache, ReadLinearDimensionCore);

        [SwFrom(typeof(IDisplayDimension), (int)swDimensionType_e.swAngularDimension)]
        private static dynamic? ReadAngularDimension(object swObj, SketchContext context, EntityCache cache)
            => ReadDimension(swObj, context, cache, ReadAngularDimensionCore);

        /// <summary>
        /// Radial dimensions go to the core function named for both radial and diametric cases.
        /// </summary>
        [SwFrom(typeof(IDisplayDimension), (int)swDimensionType_e.swRadialDimension)]
        private static dynamic? ReadRadialDimension(object swObj, SketchContext context, EntityCache cache)
            => ReadDimension(swObj, context, cache, ReadRadialOrDiametricCore);
    }
}
