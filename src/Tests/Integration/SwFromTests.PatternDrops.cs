/*
 * Integration tests that build a real sketch through SketchFixture, force one step of SwFrom.Read
 * to fail, and then check what the read returns. The failure comes either from swapping the static
 * SwFromPattern.GroupCopies delegate or from DesignStubs.WithFailingConstructor, which stubs a
 * named design constructor. Each read runs inside CaptureLog, which attaches a memory target to
 * the live NLog configuration for the length of the action. The result is then checked through its
 * curve types, its pattern-constraint counts, its ERROR lines and its omission notes. Checks that
 * touch the Python design objects run under Py.GIL().
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Fennetec.Addin.SW.Conversion;
using NLog;
using NLog.Config;
using NLog.Targets;
using NUnit.Framework;
using Python.Runtime;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
	public partial class SwFromTests
	{
		/// <summary>
		/// The grouping delegate is replaced with one that throws, so no group ever reaches the
		/// rebuild and every pattern is dropped at once.
		/// </summary>
		[Test]
		public void ReadSketch_PatternGroupingThrows_NotesEveryPatternDropped()
		{
			using var fixture = new SketchFixture(_swApp);

			CreateLinearCirclePattern(fixture, angle: 0, withDimensions: false);

			object designSketchObj = null;
			List<string> logged;
			// GroupCopies is static state shared across the test process, so the original is saved
			// here and put back in the finally block; a stub left in place would break every later
			// read.
			var originalGroupCopies = SwFromPattern.GroupCopies;
			SwFromPattern.GroupCopies =
				(context, relations, relationType) => { throw new InvalidOperationException("Grouping fails on purpose"); };
			try
			{
				// Read must return rather than throw: an exception would escape CaptureLog, skip
				// the asserts and leave designSketchObj null.
				logged = CaptureLog(LogLevel.Error,
					() => designSketchObj = SwFrom.Read(fixture.ActiveSketch, fixture, new EntityCache()));
			}
			finally
			{
				SwFromPattern.GroupCopies = originalGroupCopies;
			}

			Assert.That(designSketchObj, Is.Not.Null, "A grouping failure should not fail the read");
			Assert.That(GetCurveTypes(designSketchObj), Is.EqualTo(new[] { "Circle", "Circle", "Circle" }),
				"The seed and its copies read as free circles");

			using (Py.GIL())
			{
				Assert.That(CountPatternConstraints(designSketchObj).counts.rectangular, Is.EqualTo(0),
					"The read should hold no RectangularPatternConstraint");
			}

			// The captured layout starts with the uppercase level, so matching on the "ERROR "
			// prefix picks out only error lines carrying this message.
			string[] errors = logged
				.Where(line => line.StartsWith("ERROR Dropped every native sketch pattern: grouping them threw"))
				.ToArray();
			Assert.That(errors.Length, Is.EqualTo(1), "The grouping failure should log one ERROR line");
			Assert.That(errors[0], Does.Contain("Grouping fails on purpose"),
				"The ERROR line should carry the exception");

			// The omission note is the message text without its "Dropped " prefix.
			Assert.That(GetOmissions(designSketchObj),
				Is.EqualTo(new[] { "every native sketch pattern: grouping them threw" }),
				"The dropped patterns should be noted on the sketch");
		}

		[Test]
		public void ReadSketch_PatternRebuildThrows_DropsOnlyThePattern()
		{
			using var fixture = new SketchFixture(_swApp);

			CreateLinearCirclePattern(fixture, angle: 0, withDimensions: false);

			// The GIL is held across both the stubbed read and the asserts on the Python objects
			// it returns.
			using (Py.GIL())
			{
				(object designSketchObj, List<string> logged, int buildCalls) = ReadSketchWithFailingConstructor(
					fixture, "RectangularPatternConstraint");

				// One call shows the stub was reached exactly once, by the single pattern's
				// rebuild, so the drop below comes from that failure.
				Assert.That(buildCalls, Is.EqualTo(1), "The stub should fail the one pattern rebuild");
				Assert.That(designSketchObj, Is.Not.Null, "A dropped pattern should not fail the read");
				Assert.That(GetCurveTypes(designSketchObj), Is.EqualTo(new[] { "Circle", "Circle", "Circle" }),
					"The seed and its copies read as free circles");
				Assert.That(CountPatternConstraints(designSketchObj).counts.rectangular, Is.EqualTo(0),
					"The read should hold no RectangularPatternConstraint");

				string[] errors = logged
					.Where(line => line.StartsWith("ERROR Dropped a native linear sketch pattern with 2 copies"))
					.ToArray();
				Assert.That(errors.Length, Is.EqualTo(1), "The dropped pattern should log one ERROR line");
				Assert.That(errors[0], Does.Contain("RectangularPatternConstraint fails on purpose"),
					"The ERROR line should carry the exception");
				// The ${exception:format=tostring} layout appends the exception with its stack
				// frames, and those frames contain " at ".
				Assert.That(errors[0], Does.Contain(" at "), "The ERROR line should carry the stack");

				Assert.That(GetOmissions(designSketchObj),
					Is.EqualTo(new[] { "a native linear sketch pattern with 2 copies: its rebuild threw" }),
					"The dropped pattern should be noted on the sketch");
			}
		}

		[Test]
		public void ReadSketch_CircularPatternRebuildThrows_DropsThePatternAndItsCenter()
		{
			AssertCircularPatternDropsWithItsCenter(returnsNonEntity: false);
		}

		[Test]
		public void ReadSketch_CircularPatternConstraintRejected_DropsThePatternAndItsCenter()
		{
			AssertCircularPatternDropsWithItsCenter(returnsNonEntity: true);
		}

		void AssertCircularPatternDropsWithItsCenter(bool returnsNonEntity)
		{
			using var fixture = new SketchFixture(_swApp);

			CreateCircularCirclePattern(fixture);

			// A linear pattern alongside it, so the drop is proven local: the linear pattern still
			// rebuilds as its pattern, while the dropped pattern falls to plain circles.
			SketchSegment seed = fixture.SketchMgr.CreateCircleByRadius(0.2, 0.0, 0.0, 0.01);
			// The second seed sits at x=0.2, apart from the circular pattern, and copies: 3 counts
			// the seed, so this pattern adds three circles.
			SketchPatterns.Linear(fixture, seed, angle: 0, dimensioned: false, instances: 3);

			using (Py.GIL())
			{
				(object designSketchObj, List<string> logged, int buildCalls) = ReadSketchWithFailingConstructor(
					fixture, "CircularPatternConstraint", returnsNonEntity: returnsNonEntity);

				Assert.That(buildCalls, Is.EqualTo(1), "The stub should fail the one circular pattern rebuild");
				Assert.That(designSketchObj, Is.Not.Null, "A dropped pattern should not fail the read");
				// The circular call makes 4 instances (seed plus 3 copies) and the linear one
				// makes 3, so 4 + 3 = 7 circles.
				Assert.That(GetCurveTypes(designSketchObj).Count(type => type == "Circle"), Is.EqualTo(7),
					"Both patterns' seeds and copies read as circles");

				(int circularConstraints, int linearConstraints) = CountPatternConstraints(designSketchObj).counts;
				Assert.That(circularConstraints, Is.EqualTo(0), "The read should hold no CircularPatternConstraint");
				Assert.That(linearConstraints, Is.EqualTo(1),
					"The linear pattern should still rebuild after the circular one drops");

				// points is a Python mapping; __contains__ asks whether the id
				// SwFromPattern.CircularCenterId(0) is still a key.
				dynamic points = ((dynamic)designSketchObj).points;
				Assert.That((bool)points.__contains__(SwFromPattern.CircularCenterId(0)), Is.False,
					"The dropped pattern's generated center should leave the sketch");

				string[] errors = logged
					.Where(line => line.StartsWith("ERROR Dropped a native circular sketch pattern with 3 copies"))
					.ToArray();
				Assert.That(errors.Length, Is.EqualTo(1), "The dropped pattern should log one ERROR line");

				Assert.That(GetOmissions(designSketchObj),
					Is.EqualTo(new[] { "a native circular sketch pattern with 3 copies: its rebuild threw" }),
					"Only the dropped circular pattern should be noted on the sketch");
			}
		}

		[Test]
		public void ReadSketch_FailedRead_LogsAnErrorWithTheStack()
		{
			using var fixture = new SketchFixture(_swApp);

			fixture.SketchMgr.CreateCircleByRadius(0, 0, 0, 0.01);

			using (Py.GIL())
			{
				(object designSketchObj, List<string> logged, int buildCalls) = ReadSketchWithFailingConstructor(
					fixture, "Sketch");

				// The "Sketch" constructor is the sketch build itself, so failing its only call
				// fails the whole read.
				Assert.That(buildCalls, Is.EqualTo(1), "The read should build its sketch once");
				// Read is expected to catch the failure, log it and return null, since a throw
				// would escape CaptureLog.
				Assert.That(designSketchObj, Is.Null, "The read should fail");

				string[] errors = logged.Where(line => line.StartsWith("ERROR Could not read the sketch")).ToArray();
				Assert.That(errors.Length, Is.EqualTo(1), "The failed read should log one ERROR line");
				Assert.That(errors[0], Does.Contain("Sketch fails on purpose"), "The ERROR line should carry the exception");
				Assert.That(errors[0], Does.Contain(" at "), "The ERROR line should carry the stack");
			}
		}

		/// <summary>
		/// Reads the sketch with the named design constructor stubbed to fail, and returns the read, the
		/// lines it logged and how often the stubbed constructor was called.
		/// </summary>
		static (object designSketchObj, List<string> logged, int buildCalls) ReadSketchWithFailingConstructor(
			SketchFixture fixture,
			string constructorName,
			bool returnsNonEntity = false,
			bool onlyFirstCall = false)
		{
			object designSketchObj = null;
			List<string> logged = null;

			// buildCalls is the count that DesignStubs.WithFailingConstructor returns; the read
			// and its log capture run inside the stubbed scope.
			int buildCalls = DesignStubs.WithFailingConstructor(constructorName, () =>
			{
				logged = CaptureLog(LogLevel.Error,
					() => designSketchObj = SwFrom.Read(fixture.ActiveSketch, fixture, new EntityCache()));
			}, returnsNonEntity: returnsNonEntity, onlyFirstCall: onlyFirstCall);

			return (designSketchObj, logged, buildCalls);
		}

		/// <summary>
		/// Runs the action and returns the formatted lines of every log at the level or above, captured
		/// with its own target attached and detached again. The add-in configures NLog when it loads, so
		/// the configuration is asserted to be there. The lines carry the ${exception:format=tostring}
		/// layout, so a captured error shows its stack as well as its message.
		/// </summary>
		static List<string> CaptureLog(LogLevel minLevel, Action action)
		{
			// The live configuration is changed in place rather than replaced, so the add-in's own
			// rules and targets keep running during the capture.
			LoggingConfiguration configuration = LogManager.Configuration;
			Assert.That(configuration, Is.Not.Null, "The add-in configures NLog when it loads");

			var target = new MemoryTarget("swfromtests_capture")
			{
				Layout = "${level:uppercase=true} ${message} ${exception:format=tostring}"
			};

			// The fixed rule name is what RemoveRuleByName uses in the finally block to take the
			// rule out again.
			var rule = new LoggingRule("swfromtests_capture") { LoggerNamePattern = "*" };
			rule.EnableLoggingForLevels(minLevel, LogLevel.Fatal);
			rule.Targets.Add(target);
			configuration.AddRule(rule);
			// Loggers created before the rule was added do not see it until
			// ReconfigExistingLoggers runs, so without this call the read's errors would go
			// uncaptured.
			LogManager.ReconfigExistingLoggers();

			try
			{
				action();

				// The lines are copied out before the finally block detaches the target.
				var lines = new List<string>();
				foreach (string line in target.Logs)
					lines.Add(line);
				return lines;
			}
			finally
			{
				// Cleanup runs even when the action throws; the exception then propagates and no
				// lines are returned.
				configuration.RemoveRuleByName("swfromtests_capture");
				configuration.RemoveTarget(target.Name);
				LogManager.ReconfigExistingLoggers();
			}
		}

		[Test]
		public void ReadPatterns_LinearCopyMissingFromCache_DropsThePattern()
		{
			using var fixture = new SketchFixture(_swApp);

			CreateLinearCirclePattern(fixture, angle: 0, withDimensions: false);

			var context = (SketchContext)fixture;
			List<SketchRelation> relations = SwFrom.SketchRelations(fixture.ActiveSketch);
			Dictionary<string, (object seed, List<object> copies, HashSet<string> copyIds)> groups =
				SwFrom.GroupCopiesBySource(context, relations,
					(int)swSketchRelationType_e.swSketchREL_PATTERNED);

			// Copies are keyed by their source, so a single pattern yields one group.
			Assert.That(groups.Count, Is.EqualTo(1), "The pattern forms one group");
			(object seed, List<object> copies, HashSet<string> copyIds) group = groups.Values.Single();
			Assert.That(group.copies.Count, Is.EqualTo(2), "The seed has two copies");

			using (DesignModule design = DesignModule.Acquire())
			{
				// The helper's result is counted, and it must hold exactly one linear pattern
				// constraint.
				Assert.That(CountPatternConstraints(AssertPatternRebuildRequiresAllCopies(design, context,
					relations, group.seed, group.copies, "linear sketch pattern with 2 copies")).counts.rectangular,
					Is.EqualTo(1));
			}
		}

		/// <summary>
		/// The circular counterpart of ReadPatterns_LinearCopyMissingFromCache_DropsThePattern.
		/// </summary>
		[Test]
		public void ReadPatterns_CircularCopyMissingFromCache_DropsThePattern()
		{
			using var fixture = new SketchFixture(_swApp);

			CreateCircularCirclePattern(fixture);
			fixture.Doc.ClearSelection2(true);

			var context = (SketchContext)fixture;
			List<SketchRelation> relations = SwFrom.SketchRelations(fixture.ActiveSketch);
			Dictionary<string, (object seed, List<object> copies, HashSet<string> copyIds)> groups =
				SwFrom.GroupCopiesBySource(context, relations,
					(int)swSketchRelationType_e.swSketchREL_PATTERNED);

			(object seed, List<object> copies, HashSet<string> copyIds) seedGroup =
				(from patternGroup in groups.Values orderby patternGroup.copies.Count descending select patternGroup).First();
			Assert.That(seedGroup.copies.Count, Is.EqualTo(3), "The seed has three copies");

			using (DesignModule design = DesignModule.Acquire())
			{
				Assert.That(CountPatternConstraints(AssertPatternRebuildRequiresAllCopies(design, context,
					relations, seedGroup.seed, seedGroup.copies, "circular sketch pattern with 3 copies")).counts.circular,
					Is.EqualTo(1));
			}
		}

		/// <summary>
		/// Makes a circle of radius 0.01 centred at (0.05, 0) and patterns it into 4 instances,
		/// giving a seed with 3 copies.
		/// </summary>
		static void CreateCircularCirclePattern(SketchFixture fixture)
		{
			SketchSegment seed = fixture.SketchMgr.CreateCircleByRadius(0.05, 0, 0, 0.01);
			// Clearing first and then selecting with append false leaves the seed as the only
			// selection the step-and-repeat call works on.
			fixture.Doc.ClearSelection2(true);
			seed.Select4(false, null);
			fixture.SketchMgr.CreateCircularSketchStepAndRepeat(0.05, 0, 4, Math.PI / 2.0, true, "", false, false, false);
		}

		[Test]
		public void ReadPatterns_DroppedGroup_PassesOverTheGroupSharingItsCopy()
		{
			using var fixture = new SketchFixture(_swApp);

			CreateLinearCirclePattern(fixture, angle: 0, withDimensions: false);

			// The circle centred at x=0.025 (within 1e-6) becomes the seed of a second, rotated
			// pattern, so the two groups share that circle.
			SketchArc arc = ((object[])fixture.ActiveSketch.GetSketchSegments()).OfType<SketchArc>()
				.Single(c => Math.Abs(((SketchPoint)c.GetCenterPoint2()).X - 0.025) < 1e-6);

			SketchPatterns.Linear(fixture, (SketchSegment)arc, angle: Math.PI / 2.0, dimensioned: false, instances: 2);

			AssertDroppedGroupPassesOverTheSmallerGroup(fixture, sharesSmallerSeed: true);
		}

		[Test]
		public void ReadPatterns_DroppedGroup_PassesOverTheGroupCopyingItsSeed()
		{
			using var fixture = new SketchFixture(_swApp);

			SketchSegment seed = fixture.SketchMgr.CreateCircleByRadius(0, 0, 0, 0.01);

			// A pattern rotated by π/2 with 2 instances places its copy at y=0.025; that copy
			// seeds a horizontal pattern of 3 below.
			SketchPatterns.Linear(fixture, seed, angle: Math.PI / 2.0, dimensioned: false, instances: 2);

			SketchArc arc = ((object[])fixture.ActiveSketch.GetSketchSegments()).OfType<SketchArc>()
				.Single(c => Math.Abs(((SketchPoint)c.GetCenterPoint2()).Y - 0.025) < 1e-6);

			SketchPatterns.Linear(fixture, (SketchSegment)arc, angle: 0, dimensioned: false, instances: 3);

			AssertDroppedGroupPassesOverTheSmallerGroup(fixture, sharesSmallerSeed: false);
		}
	}
}
