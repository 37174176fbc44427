/*
 * Diagnostic NUnit integration tests that build small sketches through a SketchFixture and write
 * what the sketch's relations look like to the log. Three tests draw geometry (a constrained line,
 * two joined lines, an offset line) and hand the fixture to DumpAllRelations. DumpAllRelations
 * gathers relations from every segment and every point, logs each one's type, hash, persistent ID
 * and definition entities, then compares same-type entries pairwise. The fourth test suppresses
 * one relation and recounts. Only _swApp is shared; each test builds and disposes its own fixture.
 */
namespace Fennetec.Addin.SW.Tests.Integration.Sketch;

using SolidWorks.Interop.sldworks;
using NUnit.Framework;
using System;
using System.Collections.Generic;

/// <summary>
/// Diagnostic tests to investigate SketchRelation COM object identity.
/// Tests whether the same logical relation returns the same COM object reference
/// from different queries (segment-level vs point-level).
/// </summary>
[TestFixture]
[Category("Integration")]
public class RelationIdentityTests
{
    /// <summary>
    /// Relation type code the suppression test keeps; relations with any other GetRelationType
    /// value are ignored there.
    /// </summary>
    private const int OffsetRelationType = 47;

    private readonly ISldWorks _swApp;

    /// <summary>
    /// Each test passes this application instance to its own SketchFixture.
    /// </summary>
    public RelationIdentityTests(ISldWorks swApp)
    {
        _swApp = swApp;
    }

    /// <summary>
    /// Creates a single line and adds a horizontal constraint to it.
    /// Then queries relations via segments and via points, comparing references.
    /// </summary>
    [Test]
    public void HorizontalConstraint_RelationIdentity()
    {
        using var fixture = new SketchFixture(_swApp);
        // The line runs from the origin to (0.1, 0.05), so it starts out slanted and the
        // horizontal constraint has something to change.
        var seg = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0.05, 0) as ISketchSegment;
        // Select the line, then add a horizontal constraint
        seg!.Select4(false, null);
        // SketchAddConstraints acts on the current selection, so the Select4 call above must run
        // first; its false argument replaces any earlier selection instead of adding to it.
        fixture.Doc.SketchAddConstraints("sgHORIZONTAL");

        Log.Info("=== HorizontalConstraint_RelationIdentity ===");
        DumpAllRelations(fixture);
    }

    /// <summary>
    /// Creates two connected lines, leaving auto-apply constraints intact.
    /// </summary>
    [Test]
    public void ConnectedLines_RelationIdentity()
    {
        using var fixture = new SketchFixture(_swApp);
        fixture.SketchMgr.CreateLine(0, 0, 0, 0.05, 0, 0);
        // This line starts at (0.05, 0), the end of the first one, so the two share an endpoint
        // and any relations added automatically there show up in the dump.
        fixture.SketchMgr.CreateLine(0.05, 0, 0, 0.1, 0.05, 0);
        Log.Info("=== ConnectedLines_RelationIdentity ===");
        DumpAllRelations(fixture);
    }

    /// <summary>
    /// Creates a sketch line then applies SketchOffset2 to produce offset parent-child relations.
    /// </summary>
    [Test]
    public void OffsetConstraint_RelationIdentity()
    {
        using var fixture = new SketchFixture(_swApp);
        var seg = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0, 0) as ISketchSegment;
        // Select the line then apply offset
        seg!.Select4(false, null);
        // Offsets the line selected just above by 0.025; the relations this produces are what the
        // dump then reports.
        fixture.SketchMgr.SketchOffset2(0.025, false, true, 0, 0, false);

        Log.Info("=== OffsetConstraint_RelationIdentity ===");
        DumpAllRelations(fixture);
    }

    /// <summary>
    /// Creates a sketch line, applies SketchOffset2 to produce offset relations,
    /// then suppresses one of them and counts the offset relations that are not suppressed.
    /// </summary>
    [Test]
    public void OffsetConstraint_SuppressRelation_NoneRemain()
    {
        using var fixture = new SketchFixture(_swApp);
        var seg = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0, 0) as ISketchSegment;
        seg!.Select4(false, null);
        fixture.SketchMgr.SketchOffset2(0.025, false, true, 0, 0, false);

        Log.Info("=== OffsetConstraint_SuppressRelation ===");

        // Find all offset relations before suppression
        var activeSketch = fixture.ActiveSketch as ISketch;
        // Relations are gathered per segment, so a relation returned by more than one segment is
        // added once for each, which is why the count below is logged as raw.
        var segments = activeSketch!.GetSketchSegments() as object[];
        var offsetRelations = new List<SketchRelation>();
        foreach (var segObj in segments!)
        {
            if (!(segObj is ISketchSegment segment)) continue;
            var rels = segment.GetRelations() as object[];
            if (rels == null) continue;
            foreach (var relObj in rels)
            {
                if (!(relObj is SketchRelation r)) continue;
                var rel = (ISketchRelation)r;
                if (rel.GetRelationType() == OffsetRelationType)
                    offsetRelations.Add(r);
            }
        }
        Log.Info($"offset relation raw count (before dedup): {offsetRelations.Count}");

        // Suppress one
        if (offsetRelations.Count > 0)
        {
            offsetRelations[0].Suppressed = true;
            Log.Info($"Suppressed offsetRelations[0], Suppressed={offsetRelations[0].Suppressed}");
        }

        // Verify suppressed set
        var unsuppressed = new List<SketchRelation>();
        // Segments and relations are fetched again instead of reusing offsetRelations, so
        // Suppressed is read from each relation returned now rather than only from the one just
        // set.
        foreach (var segObj in activeSketch.GetSketchSegments() as object[])
        {
            if (!(segObj is ISketchSegment segment)) continue;
            var rels = segment.GetRelations() as object[];
            if (rels == null) continue;
            foreach (var relObj in rels)
            {
                if (!(relObj is SketchRelation r)) continue;
                var rel = (ISketchRelation)r;
                if (rel.GetRelationType() == OffsetRelationType)
                {
                    // Mimic dedup unsuppressed count logic
                    if (!rel.Suppressed) unsuppressed.Add(r);
                }
            }
        }
        Log.Info($"offset relation raw count after suppressing one (excluding suppressed): {unsuppressed.Count}");
    }

    /// <summary>
    /// Dumps all relations found via both segment-level and point-level queries,
    /// comparing COM object references, persistent IDs, definition entities, etc.
    /// </summary>
    private void DumpAllRelations(SketchFixture fixture)
    {
        var doc = fixture.Doc;
        var ext = doc.Extension;
        var activeSketch = fixture.ActiveSketch as ISketch;

        // Collect segment-level relations
        var segments = activeSketch?.GetSketchSegments() as object[];
        // With no segment array nothing is logged beyond this message, point-level relations
        // included.
        if (segments == null)
        {
            Log.Info("No segments in sketch");
            return;
        }

        // Each entry keeps a label such as seg[2] naming where it was found, so the same relation
        // reached from two places appears twice with different labels.
        var segmentRelations = new List<(string fromLabel, SketchRelation rel)>();
        for (int i = 0; i < segments.Length; i++)
        {
            if (!(segments[i] is ISketchSegment segment)) continue;
            // Hyphenated hex of the persistent ID lets the segment log be matched against the
            // entity IDs printed for each relation later.
            var pid = ext.GetPersistReference3(segment) as byte[];
            var pidStr = pid != null ? BitConverter.ToString(pid) : "null";
            Log.Info($"Segment[{i}]: type={segment.GetType()}, pid={pidStr}");

            var rels = segment.GetRelations() as object[];
            if (rels != null)
            {
                for (int j = 0; j < rels.Length; j++)
                {
                    if (!(rels[j] is SketchRelation r)) continue;
                    segmentRelations.Add(($"seg[{i}]", r));
                }
            }
        }

        // Collect point-level relations
        var points = activeSketch!.GetSketchPoints2() as object[];
        var pointRelations = new List<(string fromLabel, SketchRelation rel)>();
        if (points != null)
        {
            for (int k = 0; k < points.Length; k++)
            {
                if (!(points[k] is SketchPoint pt)) continue;
                var rels = pt.GetRelations() as object[];
                if (rels == null) continue;
                for (int j = 0; j < rels.Length; j++)
                {
                    if (!(rels[j] is SketchRelation r)) continue;
                    pointRelations.Add(($"pt[{k}]", r));
                }
            }
        }

        // Flat list of all relations
        var allRelations = new List<(string fromLabel, SketchRelation rel)>();
        // Segment entries come first, so in the printed indexes every seg entry precedes every pt
        // entry.
        allRelations.AddRange(segmentRelations);
        allRelations.AddRange(pointRelations);

        Log.Info($"Total relation references (before dedup): {allRelations.Count}");

        for (int idx = 0; idx < allRelations.Count; idx++)
        {
            var (fromLabel, r) = allRelations[idx];
            var rel = (ISketchRelation)r;
            var relType = rel.GetRelationType();
            var pid = ext.GetPersistReference3(r) as byte[];
            var pidStr = pid != null ? BitConverter.ToString(pid) : "null";
            var comHash = r.GetHashCode();

            // The definition entities are the sketch items the relation ties together; each is
            // logged by persistent ID, with "null" where none comes back.
            var entities = rel.GetDefinitionEntities2() as object[];
            var entitiesCount = entities?.Length ?? 0;
            var entityPids = new List<string>();
            if (entities != null)
            {
                foreach (var ent in entities)
                {
                    var entPid = ext.GetPersistReference3(ent) as byte[];
                    entityPids.Add(entPid != null ? BitConverter.ToString(entPid) : "null");
                }
            }

            Log.Info($"  [{idx}] from={fromLabel}, type={relType}, hash={comHash}, pid={pidStr}");
            Log.Info($"       entities({entitiesCount}): [{string.Join(", ", entityPids)}]");
        }

        // Pairwise comparison for matching relation types
        Log.Info("--- Pairwise comparison of same-type relations ---");
        // Every unordered pair is visited once because j starts at i + 1; for example five entries
        // give ten pairs before the same-type filter.
        for (int i = 0; i < allRelations.Count; i++)
        {
            for (int j = i + 1; j < allRelations.Count; j++)
            {
                var ri = allRelations[i].rel;
                var rj = allRelations[j].rel;
                if (ri.GetRelationType() != rj.GetRelationType()) continue;

                // Plain reference equality on the wrappers: true only when both queries handed
                // back the same .NET object.
                var sameRef = ri == rj;
                var sameHash = ri.GetHashCode() == rj.GetHashCode();
                var pidI = ext.GetPersistReference3(ri) as byte[];
                var pidJ = ext.GetPersistReference3(rj) as byte[];
                // Stays n/a when either relation has no persistent ID, since IsSamePersistentID
                // needs both arrays.
                var samePid = "n/a";
                if (pidI != null && pidJ != null)
                {
                    samePid = (ext.IsSamePersistentID(pidI, pidJ) != 0).ToString();
                }
                Log.Info($"  Pair [{i}] vs [{j}]: sameRef={sameRef}, sameHash={sameHash}, samePid={samePid}");
            }
        }
    }
}
