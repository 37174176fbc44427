/*
 * Integration probes that drive SOLIDWORKS on a UI thread attached through UiThread, each against
 * a SketchFixture whose sketch is registered in SketchContextRegistry for a token and unregistered
 * in a finally block. Probe builds a sketch with a delegate, reads it, then runs rounds in which
 * RunDirectTrial opens a CadTransaction, applies relations, can read, aborts, and checks that the
 * sorted relation list matches the one from before. RealPasses instead starts a Python service
 * session, activates the sketch, and after each sketch edit runs asynchronous passes, counting
 * through the glue module how many actions land on pattern members. The helpers at the end find
 * circles by center or by radius and add relations through the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetec.Addin.SW.Core;
using Fennetec.Addin.SW.Core.Sketch;
using Fennetec.Addin.SW.Conversion;
using static Fennetec.Addin.SW.Conversion.SwTo;
using static Fennetec.Addin.SW.Python.SolidWorksAdapter;
using Fennetec.Addin.SW.Tests.Integration;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Integration.Benchmark
{
    /// <summary>
    /// Probes whether SOLIDWORKS survives trials that add a relation to a patterned sketch and
    /// roll it back, with the sketch read before, during and after the trials.
    /// Each scenario is its own case.
    /// </summary>
    [TestFixture]
    [Category("Integration"), Category("Benchmark")]
    public class PatternTrialProbes
    {
        /// <summary>
        /// Python module imported under the GIL in RealPasses; it supplies count_trials and
        /// last_pass_problem.
        /// </summary>
        private const string Glue = "addin.solidworks.test.Integration.Benchmark.pattern_trial_probe";
        /// <summary>
        /// With apply set, a probe expects Rounds * TrialsPerRound = 20 * 2 = 40 trials that each
        /// add a relation.
        /// </summary>
        private const int Rounds = 20;
        private const int TrialsPerRound = 2;
        /// <summary>
        /// RealPasses runs this many passes after each of its four sketch edits, 20 passes in all.
        /// </summary>
        private const int PassesPerStep = 5;
        private const double ServiceStartTimeoutSeconds = 120.0;
        private const double PassTimeoutSeconds = 120.0;
        private const double SeedRadius = 0.008;
        /// <summary>
        /// RingCircleRadius equals this, so RingCircles matches the ring's seed circle and its
        /// copies by radius, while the 0.008 seed circle of a linear pattern never matches.
        /// </summary>
        private const double FixedRadius = 0.01;
        private const double RingRadius = 0.05;
        private const double RingCircleRadius = 0.01;
        /// <summary>
        /// Spaced 2π/5, so the copies sit 72 degrees apart.
        /// </summary>
        private const int RingInstances = 5;

        private readonly ISldWorks _swApp;
        public PatternTrialProbes(ISldWorks swApp) { _swApp = swApp; }

        [Test] public void SeedEqual_ReadInTrial() =>
            Probe("SeedEqual_ReadInTrial", f => LinearSeedSketch(f, dimensioned: false), EqualFixedCircleToSeed, readInTrial: true);

        [Test] public void SeedEqual_NoReadInTrial() =>
            Probe("SeedEqual_NoReadInTrial", f => LinearSeedSketch(f, dimensioned: false), EqualFixedCircleToSeed, readInTrial: false);

        [Test] public void SeedEqual_DimensionedPattern_ReadInTrial() =>
            Probe("SeedEqual_DimensionedPattern_ReadInTrial", f => LinearSeedSketch(f, dimensioned: true),
                  EqualFixedCircleToSeed, readInTrial: true);

        /// <summary>
        /// Control cases: OldRead is expected to crash the application, so surviving ends these as
        /// inconclusive rather than passed.
        /// </summary>
        [Test] public void OldRead_SeedEqual_NoReadInTrial() =>
            Probe("OldRead_SeedEqual_NoReadInTrial", f => LinearSeedSketch(f, dimensioned: false), EqualFixedCircleToSeed,
                  readInTrial: false, read: OldRead, expectCrash: true);

        [Test] public void OldRead_SeedEqual_ReadInTrial() =>
            Probe("OldRead_SeedEqual_ReadInTrial", f => LinearSeedSketch(f, dimensioned: false), EqualFixedCircleToSeed,
                  readInTrial: true, read: OldRead, expectCrash: true);

        /// <summary>
        /// No trials run here, only reads, so the expected count of added relations is 0.
        /// </summary>
        [Test] public void OldRead_NoTrials() =>
            Probe("OldRead_NoTrials", f => LinearSeedSketch(f, dimensioned: false), apply: null, readInTrial: false, read: OldRead, expectCrash: false);

        [Test] public void CopiesEqual_ReadInTrial() =>
            Probe("CopiesEqual_ReadInTrial", RingSketch, EqualSeedToCopies, readInTrial: true);

        [Test] public void CopiesSymmetric_ReadInTrial() =>
            Probe("CopiesSymmetric_ReadInTrial", RingSketch, SymmetricAcrossCenterline, readInTrial: true);

        [Test] public void RealPasses()
        {
            Log.Info("PatternTrialProbes.RealPasses: starting");
            using var ui = UiThread.Attach(_swApp);
            SketchFixture? fixture = null;
            string? token = null;
            dynamic? session = null, glue = null, runtime = null, trials = null;
            // MainThread is set up on the UI thread's frame and shut down in the finally block;
            // the CommandInfoProbe replaced here is restored there.
            MainThread.Initialize(_swApp, ui.Frame);
            var commandInfoWas = SketchEvents.CommandInfoProbe;
            SketchEvents.CommandInfoProbe = (ISldWorks app) => AddinCore.GetRunningCommandInfo(app);
            MainThread.StepHold = () => { SketchEvents.PassStepHold(_swApp); return null; };
            try
            {
                // Only reported: a service that failed to start does not fail the test by itself.
                bool ready;
                using (Py.GIL())
                {
                    session = BracketSketch.NewSession("pattern_trial_probes", _swApp);
                    ready = (bool)session!.start_service(ServiceStartTimeoutSeconds);
                    glue = Py.Import(Glue);
                }
                var problems = new List<string>();
                var stages = new List<string>();

                // Counts actions on pattern members by the change in trials.on_pattern across
                // PassesPerStep passes; e.g. 3 before and 7 after gives 4. A patterned stage with
                // 0 is a problem.
                void ActOn(string after, bool patterned)
                {
                    int before;
                    using (Py.GIL()) { before = (int)trials!.on_pattern; }
                    for (int i = 1; i <= PassesPerStep; i++)
                    {
                        string at = $"after {after}: pass {i}/{PassesPerStep}";
                        Step("RealPasses", at);
                        // The pass starts on the UI thread and is finished off it, taking the GIL
                        // only around each Python call.
                        ui.Run(() => { using (Py.GIL()) { session!.start_async_pass(runtime, token, at); } });
                        string problem;
                        using (Py.GIL())
                        {
                            session!.finish_async_pass(PassTimeoutSeconds);
                            problem = (string)glue!.last_pass_problem(session);
                        }
                        // An empty string from last_pass_problem means the pass met no problem.
                        if (problem.Length > 0) problems.Add($"{at}: {problem}");
                    }
                    int applied;
                    using (Py.GIL()) { applied = (int)trials!.on_pattern - before; }
                    stages.Add($"after {after}: {applied} on a pattern member");
                    if (patterned && applied == 0)
                        problems.Add($"after {after}: no pass applied an action on a pattern member");
                }

                // The fixture, token, runtime and trials are set here and captured by ActOn and
                // the later steps.
                ui.Run(() =>
                {
                    fixture = new SketchFixture(_swApp);
                    token = SketchContextRegistry.Register(fixture);
                    Step("RealPasses", "rectangle and circle");
                    fixture.SketchMgr.CreateCornerRectangle(-0.1, -0.1, 0.0, 0.1, 0.1, 0.0);
                    fixture.SketchMgr.CreateCircleByRadius(RingRadius, 0.0, 0.0, FixedRadius);
                    fixture.Doc.ClearSelection2(true);
                    Step("RealPasses", "activate the sketch and count its trials");
                    using (Py.GIL())
                    {
                        runtime = session!.activate(token!);
                        trials = glue!.count_trials(runtime);
                    }
                });
                // The sketch has no pattern yet, so passes that apply nothing to a pattern member
                // are acceptable.
                ActOn("the rectangle and circle", patterned: false);

                ui.Run(() =>
                {
                    Step("RealPasses", "circular pattern of the circle");
                    DimensionedCircularPattern(fixture!, FindCircle(fixture!, (RingRadius, 0.0)));
                });
                ActOn("the circular pattern", patterned: true);

                // One undo must undo the pattern, not the sketch.
                ui.Run(() =>
                {
                    Step("RealPasses", "undo");
                    fixture!.Doc.EditUndo2(1);
                    // Only the ring's seed circle has radius 0.01 once the pattern is gone, so 1
                    // is the expected count.
                    int ringAfterUndo = RingCircles(fixture!).Count;
                    if (ringAfterUndo != 1)
                        throw new InvalidOperationException(
                            $"The undo left {ringAfterUndo} circles of the ring, not 1: it did not undo the pattern");
                });
                // With the pattern undone there are no pattern members, so this stage is not held
                // to any action on one.
                ActOn("the undo", patterned: false);

                ui.Run(() =>
                {
                    Step("RealPasses", "linear pattern of a new circle");
                    // A 0.008 seed at SeedCenter, then a dimensioned 3-instance linear pattern; it
                    // does not match RingCircles.
                    fixture!.SketchMgr.CreateCircleByRadius(SeedCenter.x, SeedCenter.y, 0.0, SeedRadius);
                    using (new SuppressDimensionDialogScope(fixture.App))
                        SketchPatterns.Linear(fixture, FindCircle(fixture, SeedCenter), 0.0,
                            dimensioned: true, count: 3);
                });
                ActOn("the linear pattern", patterned: true);

                string summary;
                using (Py.GIL()) { summary = (string)trials!.summary(); }
                Step("RealPasses", "survived: " + summary);
                TestReport.Line($"PatternTrialProbes.RealPasses: SOLIDWORKS survived every pass; {summary}; addin-service {(ready ? "ready" : "UNAVAILABLE (no solver or ranking)")}");
                foreach (string s in stages) TestReport.Line("  " + s);
                // Asserted after the report lines, so the stages are written even when problems
                // fail the test.
                Assert.That(problems, Is.Empty,
                    "The passes did not try what this probes:\n  " + string.Join("\n  ", problems));
            }
            finally
            {
                // session is null when NewSession threw; the cast to object makes the null check a
                // plain reference test on the dynamic value.
                using (Py.GIL())
                {
                    if ((object?)session != null) session.stop_service();
                }
                if (token != null) SketchContextRegistry.Unregister(token);
                // The fixture is disposed on the UI thread, the thread it was made on; the ?.
                // covers a fixture never created.
                ui.Run(() => fixture?.Dispose());
                MainThread.Shutdown();
                SketchEvents.CommandInfoProbe = commandInfoWas;
            }
        }

        /// <summary>
        /// Builds a sketch and reads it, then runs <see cref="Rounds"/> rounds of trials that each
        /// apply relations and roll them back, reading the sketch after every round.
        /// </summary>
        private void Probe(string name, Action<SketchFixture> build, Action<SketchFixture>? apply,
            bool readInTrial, Action<SketchFixture>? read = null, bool expectCrash = false)
        {
            // Read is the default; OldRead is passed only by the control cases.
            read ??= Read;
            Log.Info($"PatternTrialProbes.{name}: starting");
            using var ui = UiThread.Attach(_swApp);
            SketchFixture? fixture = null;
            string? token = null;
            int applied = 0;
            try
            {
                ui.Run(() =>
                {
                    fixture = new SketchFixture(_swApp);
                    token = SketchContextRegistry.Register(fixture);
                    Step(name, "build the sketch");
                    build(fixture);
                    Step(name, "read before any trial");
                    read(fixture);
                });
                for (int round = 1; round <= Rounds; round++)
                {
                    // A copy of the loop variable, so the lambda sees this round's number.
                    int current = round;
                    ui.Run(() =>
                    {
                        // With apply null the loop never runs and the round only reads the sketch.
                        for (int i = 1; apply != null && i <= TrialsPerRound; i++)
                        {
                            string at = $"round {current}/{Rounds}, trial {i}/{TrialsPerRound}";
                            // Counts only trials whose relation list grew; the caller compares
                            // this with the expected total.
                            if (RunDirectTrial(name, at, fixture!, token!, apply, readInTrial ? read : null)) applied++;
                        }
                        Step(name, $"round {current}/{Rounds}: read after");
                        read(fixture!);
                    });
                }
                // E.g. 20 rounds of 2 trials expect 40; with no apply, 0.
                int expectedApplied = apply == null ? 0 : Rounds * TrialsPerRound;
                string survived = $"SOLIDWORKS survived {Rounds} rounds;" +
                                  $" {applied}/{expectedApplied} trials added relations";
                Step(name, survived);
                // Assert.Inconclusive throws, so a control case skips the report line and the
                // count check.
                if (expectCrash)
                    Assert.Inconclusive($"PatternTrialProbes.{name}: {survived}. This control should crash it, so the probes may not see the crash");
                TestReport.Line($"PatternTrialProbes.{name}: {survived}");
                // Every trial must add a relation, or the passing proves nothing.
                Assert.That(applied, Is.EqualTo(expectedApplied),
                    "Every trial should add a relation: one that adds none proves nothing");
            }
            finally
            {
                if (token != null) SketchContextRegistry.Unregister(token);
                ui.Run(() => fixture?.Dispose());
            }
        }

        /// <summary>
        /// Runs a trial in this process through CadTransaction, and checks that the rollback
        /// restores the relations the sketch had before it.</summary>
        private static bool RunDirectTrial(string name, string at, SketchFixture fixture, string token,
            Action<SketchFixture> apply, Action<SketchFixture>? readInTrial)
        {
            Step(name, $"{at}: start the trial");
            // Taken before the transaction starts, as the baseline for both the growth check and
            // the rollback check.
            var before = RelationsToRestore(fixture);
            if (!CadTransaction.Start(token, collectProblems: true))
                throw new InvalidOperationException($"{at}: the trial did not start");
            bool changed;
            bool rolledBack;
            try
            {
                Step(name, $"{at}: apply");
                apply(fixture);
                Step(name, $"{at}: count the relations");
                // Compares counts only: a trial that added one relation and removed another would
                // count as unchanged.
                changed = RelationsToRestore(fixture).Count > before.Count;
                if (readInTrial != null)
                {
                    Step(name, $"{at}: read in the trial");
                    readInTrial(fixture);
                }
            }
            finally
            {
                // Runs even when apply or the in-trial read throws; rolledBack is then never
                // checked, since that exception propagates first.
                Step(name, $"{at}: roll back");
                rolledBack = CadTransaction.Abort();
            }
            if (!rolledBack)
                throw new InvalidOperationException($"{at}: the rollback failed (see the add-in log)");
            var after = RelationsToRestore(fixture);
            // Both lists are sorted ordinally, so an element-by-element match means the same
            // relations by kind and entity types.
            if (!after.SequenceEqual(before))
                throw new InvalidOperationException(
                    $"{at}: the rollback left [{string.Join(", ", after)}], not the [{string.Join(", ", before)}] before the trial");
            return changed;
        }

        /// <summary>Its relations by kind, for the check that a rollback restores.</summary>
        private static List<string> RelationsToRestore(SketchFixture fixture) =>
            ((object[])fixture.ActiveSketch.RelationManager.GetRelations((int)swSketchRelationFilterType_e.swAll)
                 ?? Array.Empty<object>())
            .OfType<SketchRelation>()
            .Select(r => ((swConstraintType_e)((ISketchRelation)r).GetRelationType(), ((ISketchRelation)r).GetEntitiesType() as int[] ?? new int[0]))
            .Where(r => r.Item1 != (swConstraintType_e)76 &&
                        r.Item1 != (swConstraintType_e)77)
            .Select(r => $"{r.Item1.ToString().Replace("swConstraintType_", "")}({string.Join("/", r.Item2)})")
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();

        /// <summary>
        /// SwFrom.Read returning null counts as a failed read.
        /// </summary>
        private static void Read(SketchFixture fixture)
        {
            if (SwFrom.Read(fixture.ActiveSketch, fixture, new EntityCache()) == null) throw new InvalidOperationException("The read failed (see the add-in log)");
        }

        /// <summary>
        /// Reads the sketch, then walks the relations of every segment and point, fetching a
        /// persist reference for each relation and each of its definition entities; the segments
        /// are walked three times in all.
        /// </summary>
        private static void OldRead(SketchFixture fixture)
        {
            Read(fixture);
            var ext = fixture.Doc.Extension;
            void Visit(object? relations)
            {
                // Anything other than an object array, including null, is skipped.
                if (relations is not object[] list) return;
                foreach (object o in list)
                {
                    if (o is not SketchRelation relation) continue;
                    ext.GetPersistReference3(relation);
                    relation.GetRelationType();
                    if (relation.GetDefinitionEntities2() is object[] entities)
                        foreach (object e in entities) ext.GetPersistReference3(e);
                }
            }
            var s = fixture.ActiveSketch;
            object[] segments = (object[])s.GetSketchSegments() ?? new object[0];
            object[] points = (object[])s.GetSketchPoints2() ?? new object[0];
            foreach (object o in segments) Visit(((SketchSegment)o).GetRelations());
            foreach (object o in points) Visit(((SketchPoint)o).GetRelations());
            // Two more passes over the segments after the first.
            for (int i = 0; i < 2; i++)
                foreach (object o in segments) Visit(((SketchSegment)o).GetRelations());
        }

        /// <summary>
        /// The fixed circle and the linear seed sit mirrored about the origin, inside the ±0.1
        /// rectangle.
        /// </summary>
        private static readonly (double x, double y) FixedCenter = (0.05, 0.05);
        private static readonly (double x, double y) SeedCenter = (-0.05, -0.05);

        /// <summary>The fixed circle EQUAL to the seed circle.</summary>
        private static void EqualFixedCircleToSeed(SketchFixture fixture) =>
            Constrain(fixture, "sgSAMELENGTH", FindCircle(fixture, FixedCenter), FindCircle(fixture, SeedCenter));

        /// <summary>Every copy EQUAL to the seed it grew from.</summary>
        private static void EqualSeedToCopies(SketchFixture fixture)
        {
            // The ring's seed is the circle RingSketch draws at (RingRadius, 0); every other ring
            // circle is a copy of it.
            var seed = FindCircle(fixture, (RingRadius, 0.0));
            foreach (var copy in RingCircles(fixture).Where(c => !ReferenceEquals(c, seed)))
                Constrain(fixture, "sgSAMELENGTH", seed, copy);
        }

        /// <summary>Every copy above the axis SYMMETRIC to its mirror copy across a centerline.</summary>
        private static void SymmetricAcrossCenterline(SketchFixture fixture)
        {
            // A centerline along the x axis, inside the rectangle.
            var axis = fixture.SketchMgr.CreateCenterLine(-0.09, 0.0, 0.0, 0.09, 0.0, 0.0);
            var circles = RingCircles(fixture);
            // With copies at 0, 72, 144, 216 and 288 degrees, the ones at 72 and 144 are above the
            // axis; the seed at 0 lies on it and is skipped. That gives two relations.
            foreach (var upper in circles.Where(c => Center(c).y > 1e-6))
            {
                var (x, y) = Center(upper);
                // Single throws unless exactly one circle sits at the mirrored center.
                var lower = circles.Single(c => Near(Center(c), (x, -y)));
                Constrain(fixture, "sgSYMMETRIC", upper, lower, axis);
            }
        }

        /// <summary>
        /// A rectangle, a fixed circle and a seed circle with a 3-instance linear pattern,
        /// dimensioned or not.
        /// </summary>
        private static void LinearSeedSketch(SketchFixture fixture, bool dimensioned)
        {
            var mgr = fixture.SketchMgr;
            mgr.CreateCornerRectangle(-0.1, -0.1, 0.0, 0.1, 0.1, 0.0);
            mgr.CreateCircleByRadius(FixedCenter.x, FixedCenter.y, 0.0, FixedRadius);
            // The fixed circle is fixed before the seed exists, so the search can only find it.
            Constrain(fixture, "sgFIXED", FindCircle(fixture, FixedCenter));
            mgr.CreateCircleByRadius(SeedCenter.x, SeedCenter.y, 0.0, SeedRadius);
            // The dimension dialog is suppressed while the pattern adds its dimensions.
            using (new SuppressDimensionDialogScope(fixture.App))
                SketchPatterns.Linear(fixture, FindCircle(fixture, SeedCenter), 0.0, dimensioned, count: 3);
        }

        /// <summary>
        /// A rectangle and a circle, then its dimensioned circular pattern of
        /// <see cref="RingInstances"/> circles.
        /// </summary>
        private static void RingSketch(SketchFixture fixture)
        {
            fixture.SketchMgr.CreateCornerRectangle(-0.1, -0.1, 0.0, 0.1, 0.1, 0.0);
            fixture.SketchMgr.CreateCircleByRadius(RingRadius, 0.0, 0.0, FixedRadius);
            DimensionedCircularPattern(fixture, FindCircle(fixture, (RingRadius, 0.0)));
            // Checks that the pattern made exactly RingInstances circles of the ring radius, the
            // seed included.
            int instances = RingCircles(fixture).Count;
            if (instances != RingInstances)
                throw new InvalidOperationException($"The circular pattern has {instances} circles, not {RingInstances}");
        }

        /// <summary>A dimensioned circular pattern of the seed, evenly spaced around the full circle.</summary>
        private static void DimensionedCircularPattern(SketchFixture fixture, SketchSegment seed)
        {
            // The step-and-repeat call patterns the current selection, so the seed must be the
            // only selected entity.
            Select(fixture, seed);
            bool created;
            using (new SuppressDimensionDialogScope(fixture.App))
                created = fixture.SketchMgr.CreateCircularSketchStepAndRepeat(
                    RingRadius, 0.0, RingInstances, 2 * Math.PI / RingInstances,
                    true, "", false, true, true);
            fixture.Doc.ClearSelection2(true);
            // Checked after the selection is cleared, so a failure does not leave the seed
            // selected.
            if (!created) throw new InvalidOperationException("The circular pattern was not created");
        }

        private static SketchSegment FindCircle(SketchFixture fixture, (double x, double y) at)
        {
            // Returns the first arc whose center lies within 1e-6 of the given point on both axes;
            // throws if there is none.
            foreach (object o in (object[])fixture.ActiveSketch.GetSketchSegments())
            {
                if (o is SketchArc && Near(Center((SketchSegment)o), at)) return (SketchSegment)o;
            }
            throw new InvalidOperationException($"no circle centered at {at}");
        }

        /// <summary>
        /// Every arc whose radius is within 1e-6 of RingCircleRadius, whatever its center.
        /// </summary>
        private static List<SketchSegment> RingCircles(SketchFixture fixture) =>
            ((object[])fixture.ActiveSketch.GetSketchSegments()).OfType<SketchArc>()
                .Where(arc => Math.Abs(((ISketchArc)arc).GetRadius() - RingCircleRadius) < 1e-6)
                .Cast<SketchSegment>().ToList();

        private static (double x, double y) Center(SketchSegment circle)
        {
            // The position from Geometry.GetEntityPosition is taken as the circle's center; null
            // is an error.
            var p = Geometry.GetEntityPosition(circle);
            if (p == null) throw new InvalidOperationException("A circle has no center point");
            return p.Value;
        }

        /// <summary>
        /// Matches when each coordinate differs by less than 1e-6.
        /// </summary>
        private static bool Near((double x, double y) a, (double x, double y) b) =>
            Math.Abs(a.x - b.x) < 1e-6 && Math.Abs(a.y - b.y) < 1e-6;

        /// <summary>
        /// Clears the selection, appends each segment in order, adds the named relation to the
        /// selection, then clears again; a segment that cannot be selected throws before any
        /// relation is added.
        /// </summary>
        private static void Constrain(SketchFixture fixture, string relation, params SketchSegment[] segments)
        {
            fixture.Doc.ClearSelection2(true);
            foreach (var segment in segments)
                if (!((ISketchSegment)segment).Select4(true, null))
                    throw new InvalidOperationException("could not select a segment for " + relation);
            fixture.Doc.SketchAddConstraints(relation);
            fixture.Doc.ClearSelection2(true);
        }

        /// <summary>
        /// Replaces the selection with one segment; whether the select succeeded is not checked.
        /// </summary>
        private static void Select(SketchFixture fixture, SketchSegment segment)
        {
            fixture.Doc.ClearSelection2(true);
            ((ISketchSegment)segment).Select4(false, null);
        }

        /// <summary>
        /// Every step is logged with the probe's name, so the log shows the last step reached if
        /// SOLIDWORKS stops.
        /// </summary>
        private static void Step(string probe, string step) => Log.Info($"PatternTrialProbes.{probe}: {step}");
    }
}
