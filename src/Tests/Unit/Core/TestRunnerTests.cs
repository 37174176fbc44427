/*
 * Tests two static entry points of TestRunner. The first is RunTestBody, which runs one method
 * (given as a MethodInfo) on a fixture object and returns a TestResult with Status and Message.
 * The second is FormatFailureSummary, which appends a report of the failed and errored results to
 * a StringBuilder. The isolation test makes two RunTestBody calls on the same fixture in order, so
 * the second can catch anything the first leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Unit.Core
{
    /// <summary>
    /// Unit tests for the custom NUnit runner wiring in <see cref="TestRunner"/>.
    /// </summary>
    [TestFixture]
    public class TestRunnerTests
    {
        [Test]
        public void RunTestBody_AfterAFailedAssert_StartsTheNextTestWithNoAssertionResults()
        {
            var fixture = new SwallowedFailureHost();

            // FailAndCatch swallows its own AssertionException and returns normally, but the
            // failed assert has already been recorded; the next body must not inherit that record.
            TestRunner.RunTestBody(fixture, "SwallowedFailureHost", typeof(SwallowedFailureHost).GetMethod("FailAndCatch"), isIntegration: false);

            TestRunner.TestResult result = TestRunner.RunTestBody(fixture, "SwallowedFailureHost", typeof(SwallowedFailureHost).GetMethod("ExpectNoAssertionResults"), isIntegration: false);

            // result.Message is passed as the failure text, so a leaked result shows up in the
            // test output.
            Assert.That(result.Status, Is.EqualTo("Pass"), result.Message);
        }

        [Test]
        public void RunTestBody_MethodTakingAValueCalledWithNone_IsAnErrorRow()
        {
            TestRunner.TestResult result = TestRunner.RunTestBody(new SwallowedFailureHost(), "SwallowedFailureHost",
                typeof(SwallowedFailureHost).GetMethod("TakesAValue"), isIntegration: false);

            Assert.That(result.Status, Is.EqualTo("Error"));
        }

        [Test]
        public void RunTestBody_FailedBody_StillRunsTearDown_AndInconclusiveIsASkip()
        {
            var fixture = new SwallowedFailureHost();

            TestRunner.TestResult failed = TestRunner.RunTestBody(fixture, "SwallowedFailureHost",
                typeof(SwallowedFailureHost).GetMethod("Fails"), isIntegration: false);
            TestRunner.TestResult inconclusive = TestRunner.RunTestBody(fixture, "SwallowedFailureHost",
                typeof(SwallowedFailureHost).GetMethod("EndsInconclusive"), isIntegration: false);

            Assert.That(failed.Status, Is.EqualTo("Fail"));
            Assert.That(fixture.TearDowns, Is.EqualTo(2), "TearDown runs after each body");
            Assert.That(inconclusive.Status, Is.EqualTo("Skip"));
        }

        [Test]
        public void RunTests_RunsEachTestCaseWithItsArguments()
        {
            CaseHost.Seen.Clear();

            var (exitCode, report) = new TestRunner(null).RunTests(unitOnly: true, filter: "CaseHost.Records");

            Assert.That(CaseHost.Seen, Is.EqualTo(new[] { 1, 2 }), report);
            Assert.That(exitCode, Is.EqualTo(0), report);
        }

        [Test]
        public void FormatFailureSummary_ListsFailsAndErrors_LeavesOutPassesAndSkips()
        {
            var text = new StringBuilder();

            TestRunner.FormatFailureSummary(text, new[]
            {
                new TestRunner.TestResult("Arcs", "Passes", "Pass"),
                new TestRunner.TestResult("Arcs", "FailsAnAssert", "Fail", "radius was 3"),
                new TestRunner.TestResult("Lines", "Throws", "Error", "InvalidOperationException: boom", true),
                new TestRunner.TestResult("Lines", "IsIgnored", "Skip", "not on this machine", true),
            });

            string summary = text.ToString();

            Assert.Multiple(() =>
            {
                // The count 2 covers only the Fail and Error results; the Pass and Skip results
                // are not counted or listed.
                Assert.That(summary, Does.Contain("=== Failures (2) ==="));
                Assert.That(summary, Does.Contain("[FAIL] Arcs.FailsAnAssert"));
                Assert.That(summary, Does.Contain("radius was 3"));
                Assert.That(summary, Does.Contain("[ERROR] Lines.Throws"));
                Assert.That(summary, Does.Contain("InvalidOperationException: boom"));
                // These checks use the test names, which appear nowhere else in the input, so any
                // mention means the entry was printed.
                Assert.That(summary, Does.Not.Contain("Passes"));
                Assert.That(summary, Does.Not.Contain("IsIgnored"));
            });
        }

        [Test]
        public void FormatFailureSummary_WithNoFailures_PrintsNothing()
        {
            var text = new StringBuilder();

            TestRunner.FormatFailureSummary(text, new[]
            {
                new TestRunner.TestResult("Arcs", "Passes", "Pass"),
            });

            // With nothing to report, not even the header line is written.
            Assert.That(text.ToString(), Is.Empty);
        }

        // Test bodies for the runner tests above: the first swallows its own AssertionException,
        // the second expects to start with no assertion results left over from the first, and the
        // rest take a parameter, fail or end inconclusive, with each tear-down counted.
        public class SwallowedFailureHost
        {
            public void FailAndCatch()
            {
                try
                {
                    Assert.That(false);
                }
                catch (AssertionException)
                {
                }
            }

            public void ExpectNoAssertionResults()
            {
                // NUnit's Assert.Multiple throws if failures are pending on the current result, so
                // a failure left over from FailAndCatch would fail this block even though its own
                // assert passes.
                Assert.Multiple(() => Assert.That(true));
            }

            public void TakesAValue(int value)
            {
            }

            public int TearDowns;

            [TearDown]
            public void CountTearDown() => TearDowns++;

            public void Fails() => Assert.Fail("fails");

            public void EndsInconclusive() => Assert.Inconclusive("no verdict");
        }

        // A fixture whose only tests are cases; the runner test above runs it by filter.
        [TestFixture]
        public class CaseHost
        {
            public static readonly List<int> Seen = new List<int>();

            [TestCase(1)]
            [TestCase(2)]
            public void Records(int value) => Seen.Add(value);
        }
    }
}
