/*
 * Helpers for integration tests of the sketch pattern reader. Each pattern test converts only some
 * members into an EntityCache, runs SwFromPattern.ReadPatterns into a sketch from the design
 * module, and captures ERROR log lines during that call. It then checks the drop message count,
 * the pattern constraint counts and the noted omissions. The last helper counts a sketch feature's
 * display dimensions by walking their chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        /// <summary>Converts both linear pattern groups except one member of the larger group, then checks that the larger pattern is dropped with an ERROR log, the smaller one sharing the dropped member is passed over, and both are noted as omissions.</summary>
        static void AssertDroppedGroupPassesOverTheSmallerGroup(
            SketchFixture fixture, bool sharesSmallerSeed)
        {
            // The same context is passed to grouping, conversion and pattern reading.
            var context = (SketchContext)fixture;
            var relations = SwFrom.SketchRelations(fixture.ActiveSketch);

            // Sorting by copy count, largest first, makes groups[0] the two-copy group and
            // groups[1] the one-copy group. The destructuring and the assertions below rely on
            // this order.
            var groups = SwFrom.GroupCopiesBySource(context, relations, (int)swSketchRelationType_e.swSketchREL_PATTERNED)
                .OrderByDescending(g => g.Value.Copies.Count).ToList();
            Assert.That(groups.Count, Is.EqualTo(2), "Each pattern forms a group");
            var (largerSource, largerCopies, largerMembers) = groups[0].Value;
            var (smallerSource, smallerCopies, smallerMembers) = groups[1].Value;
            Assert.That(largerCopies.Count, Is.EqualTo(2), "The larger group's seed has two copies");
            Assert.That(smallerCopies.Count, Is.EqualTo(1), "The smaller group's seed has one copy");

            // When true, the smaller group's seed is a member of the larger group. When false, the
            // larger seed is a member of the smaller group, and the two groups must not overlap
            // the other way.
            if (sharesSmallerSeed)
                Assert.That(largerMembers, Does.Contain(groups[1].Key),
                    "The smaller group's seed should be the larger group's copy");
            else
            {
                Assert.That(smallerMembers, Does.Contain(groups[0].Key),
                    "The larger group's seed should be the smaller group's copy");
                Assert.That(largerMembers, Does.Not.Contain(groups[1].Key),
                    "The smaller group's seed should be none of the larger group's copies");
            }

            // The dropped member belongs to the larger group only.
            var smallerIds = new HashSet<string>(smallerMembers) { groups[1].Key };
            // Example: if the larger members are the smaller seed and one other copy, that other
            // copy is picked. First throws if every larger member is also in the smaller set.
            string droppedCopyId = largerMembers.First(id => !smallerIds.Contains(id));

            using (var dm = DesignModule.Acquire())
            {
                var cache = new EntityCache();
                // The sources and copy lists can name the same entity, such as a smaller seed that
                // is also a larger copy. Add returns false on a repeat, so each id is converted
                // once.
                var attempted = new HashSet<string>();
                foreach (var member in new[] { largerSource, smallerSource }
                    .Concat(largerCopies).Concat(smallerCopies))
                {
                    string id = SwFrom.GetId(fixture.Doc, member);
                    // Skipping the chosen copy leaves only the larger pattern incomplete, and the
                    // smaller one shares a member with it.
                    if (id == droppedCopyId || !attempted.Add(id)) continue;
                    SwRegistry.FromSw(member, context, cache);
                }
                object partialSketch = dm.Module.Sketch(id: "partial");
                var patternLines = CaptureLog(NLog.LogLevel.Error, () =>
                    SwFromPattern.ReadPatterns(context, relations, partialSketch, cache));
                Assert.That(patternLines.Where(line
                    => line.Contains("Dropped a native linear sketch")).ToList().Count,
                    Is.EqualTo(1), "The larger group should drop for its missing copy");

                // Both counts summing to zero means no pattern constraint of either kind reached
                // the sketch.
                var counts = CountPatternConstraints(partialSketch).counts;
                Assert.That(counts.rectangular + counts.circular, Is.EqualTo(0),
                    "The group sharing a dropped member should be passed over");
                // Omissions are compared in order: the dropped pattern first, then the one passed
                // over.
                Assert.That(GetOmissions(partialSketch), Is.EqualTo(new[]
                {
                    "a native linear sketch pattern with 2 copies: it could not be rebuilt",
                    "a native sketch pattern with 1 copy: it shares a member with a larger pattern"
                }), "Both the dropped pattern and the one passed over should be noted");
            }
        }

        /// <summary>Runs the pattern reader over a partial sketch that omits one rebuild copy, and returns the completed sketch after the last copy is drawn. The reader must drop the incomplete pattern and log it at ERROR before the last copy is drawn.</summary>
        static object AssertPatternRebuildRequiresAllCopies(DesignModule dm, SketchContext context,
            List<SketchRelation> relations, object source, List<object> copies,
            string expectedPattern)
        {
            // A fresh cache means the reader sees only the entities converted here.
            var cache = new EntityCache();
            SwRegistry.FromSw(source, context, cache);
            // All copies but the last are converted. Copies must be non-empty, or the indexing of
            // the last copy below throws.
            foreach (var copy in copies.Take(copies.Count - 1))
                SwRegistry.FromSw(copy, context, cache);

            object partialSketch = dm.Module.Sketch(id: "partial");
            var patternLines = CaptureLog(NLog.LogLevel.Error, () =>
                SwFromPattern.ReadPatterns(context, relations, partialSketch, cache));
            Assert.That(patternLines.Where(line
                => line.Contains("Dropped a native " + expectedPattern)).ToList().Count,
                Is.EqualTo(1), "The reader's copy count should drop the pattern and log it at ERROR");
            var counts = CountPatternConstraints(partialSketch).counts;
            Assert.That(counts.rectangular + counts.circular, Is.EqualTo(0),
                "The dropped pattern should add no pattern constraint");

            // Converting the last copy into the same cache completes the pattern. It is then read
            // into a separate sketch, so the partial sketch's result is untouched.
            SwRegistry.FromSw(copies[copies.Count - 1], context, cache);
            object fullSketch = dm.Module.Sketch(id: "full");
            // With every copy converted, reading the patterns must not throw.
            Assert.DoesNotThrow(() =>
                SwFromPattern.ReadPatterns(context, relations, fullSketch, cache));
            return fullSketch;
        }

        /// <summary>
        /// Returns 0 when the active sketch is not a Feature or has no display dimensions.
        /// </summary>
        static int DisplayDimensionCount(SketchFixture fixture)
        {
            int count = 0;
            // If the cast fails, feat is null, dd becomes null and the loop is skipped.
            var feat = fixture.ActiveSketch as Feature;
            var dd = feat?.GetFirstDisplayDimension() as DisplayDimension;
            while (dd != null)
            {
                count++;
                // Each step asks the feature for the dimension after the current one, and stops
                // when none is returned.
                dd = feat.GetNextDisplayDimension(dd) as DisplayDimension;
            }
            return count;
        }
    }
}
