/*
 * Finds NUnit fixtures in its own assembly by reflection, runs them one after another against the
 * SolidWorks instance given at construction, and turns the outcomes into a text report and exit
 * code; it also builds sketch probes by slug. RunTests calls RunAllTests, which loads types with
 * GetTypesSafely and picks fixtures with PlanFixtures. For each fixture it then constructs it,
 * runs OneTimeSetUp, runs each matching test through RunSingleTest and RunTestBody, and finishes
 * with OneTimeTearDown and Dispose. Every outcome becomes a TestResult, which FormatResults and
 * FormatFailureSummary render, while per-test detail lines come from TestReport's shared static
 * buffer.
 */
using System;
using PythonNet = Python.Runtime;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using NUnit.Framework;
using NUnit.Framework.Internal;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW
{
    /// <summary>
    /// NUnit test runner for the add-in. Discovers [TestFixture] classes in the assembly and
    /// invokes each [Test]/[TestCase] method sequentially. Driven from the WSL CLI:
    ///   sw test          -> RunTests()
    ///   sw test --unit   -> RunTests(unitOnly: true)
    ///   sw test -k expr  -> RunTests(filter: expr)
    /// Returns (exitCode, report).
    /// </summary>
    public class TestRunner
    {
        /// <summary>
        /// Passed to fixtures and probe hosts whose constructor takes ISldWorks, and queried by
        /// BuildProbe for the document count and the active document.
        /// </summary>
        private readonly ISldWorks _swApp;

        public TestRunner(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        /// <summary>
        /// unitOnly: skip [Category("Integration")] fixtures. filter: a test runs if its
        /// "ClassName.MethodName" contains the filter text (case-insensitive).
        /// </summary>
        public (int exitCode, string report) RunTests(bool unitOnly = false, string filter = null)
        {
            Log.Info((unitOnly ? "Running addin unit tests..." : "Running addin tests...")
                     + (string.IsNullOrEmpty(filter) ? "" : $" (filter: '{filter}')"));

            var sb = new StringBuilder();
            var failed = 0;
            try
            {
                // Under unitOnly no integration results exist; discovery errors are flagged
                // non-integration, so they appear in the unit section in either mode.
                var (allResults, integrationSkipped, benchmarkSkipped) = RunAllTests(unitOnly, filter);
                var unitResults = allResults.Where(r => !r.IsIntegration).ToList();

                if (!string.IsNullOrEmpty(filter))
                {
                    sb.AppendLine($"Filter: '{filter}'");
                    sb.AppendLine();
                }

                sb.AppendLine("=== Unit Tests ===");
                // failed sums the Fail and Error rows from both sections; any non-zero total makes
                // the exit code 1.
                failed += FormatResults(sb, unitResults);
                sb.AppendLine();

                if (unitOnly)
                {
                    // With unitOnly no integration fixtures run, so only the count that
                    // PlanFixtures dropped is shown.
                    sb.AppendLine($"=== Integration Tests ({integrationSkipped} fixtures skipped via --unit) ===");
                }
                else
                {
                    var intResults = allResults.Where(r => r.IsIntegration).ToList();
                    sb.AppendLine("=== Integration Tests ===");
                    failed += FormatResults(sb, intResults);

                    // PlanFixtures skips benchmarks only when no filter is given, so this count is
                    // zero for any -k run.
                    if (benchmarkSkipped > 0)
                    {
                        sb.AppendLine();
                        sb.AppendLine($"=== Benchmarks ({benchmarkSkipped} fixtures skipped;"
                                      + " run them with -k Benchmarks) ===");
                    }
                }

                FormatFailureSummary(sb, allResults);

                // Checked after formatting so the report still carries its headers; an empty run,
                // such as a filter that matches no test name, exits 1. A run made only of [Ignore]
                // tests yields Skip rows and is not empty.
                if (allResults.Count == 0)
                {
                    sb.AppendLine();
                    sb.AppendLine(string.IsNullOrEmpty(filter)
                        ? "ERROR: no tests were discovered or run — treating as failure."
                        : $"ERROR: no tests matched filter '{filter}' — treating as failure.");
                    return (1, sb.ToString());
                }
            }
            catch (Exception ex)
            {
                // Anything that escapes discovery or formatting ends the run with exit code 1, and
                // the report keeps whatever sections were written before the throw.
                sb.AppendLine("Error running tests: " + ex.Message);
                Log.Error(ex, "Error running tests");
                return (1, sb.ToString());
            }

            // Exit code 0 requires at least one result and no Fail or Error row.
            return (failed > 0 ? 1 : 0, sb.ToString());
        }

        /// <summary>
        /// Runs each planned fixture's whole lifecycle before moving to the next, so fixture states
        /// never overlap; the two skip counts pass straight through from PlanFixtures for the
        /// report.
        /// </summary>
        private (List<TestResult> results, int integrationSkipped, int benchmarkSkipped) RunAllTests(
            bool unitOnly, string filter)
        {
            var results = new List<TestResult>();

            // Discovery failures must fail the run: silently skipping a fixture would let `sw test`
            // exit 0 with zero assertions counted (e.g. a fixture referencing classes the add-in
            // assembly no longer contains).
            var (types, loadErrors) = GetTypesSafely(typeof(TestRunner).Assembly);
            foreach (var error in loadErrors)
            {
                // Adds one Error row per distinct loader message, which on its own forces exit
                // code 1 even when every loaded test passes.
                results.Add(TestResult.Error("TypeLoad", "Discovery", error, false));
            }

            // Only concrete types carrying [TestFixture] are considered, drawn from a type list
            // that may be partial when GetTypesSafely hit load errors.
            var (fixtures, integrationSkipped, benchmarkSkipped) = PlanFixtures(
                types.Where(t => t.GetCustomAttribute<TestFixtureAttribute>() != null && !t.IsAbstract),
                unitOnly,
                filter);

            foreach (var (fixtureType, isIntegration) in fixtures)
            {
                object fixture;
                try
                {
                    fixture = CreateFixture(fixtureType, _swApp);
                }
                catch (Exception ex)
                {
                    // Both ConstructorInfo.Invoke and Activator.CreateInstance wrap a
                    // constructor's own exception in TargetInvocationException, so the inner
                    // message is the useful one. A missing constructor has no inner exception and
                    // keeps the outer message. Either way, the fixture's tests are neither run nor
                    // listed.
                    var message = ex.InnerException?.Message ?? ex.Message;
                    results.Add(TestResult.Error(fixtureType.Name, "(fixture)", message, isIntegration));
                    continue;
                }

                var oneTimeSetUp = GetLifecycleMethod<OneTimeSetUpAttribute>(fixtureType);
                try
                {
                    // Only the first public instance method with [OneTimeSetUp] runs. If it
                    // throws, the fixture yields a single Error row and is disposed, and its tests
                    // and OneTimeTearDown are skipped.
                    oneTimeSetUp?.Invoke(fixture, null);
                }
                catch (Exception ex)
                {
                    var inner = ex is TargetInvocationException tie ? tie.InnerException : ex;
                    results.Add(TestResult.Error(fixtureType.Name, "(OneTimeSetUp)", inner?.Message, isIntegration));
                    (fixture as IDisposable)?.Dispose();
                    continue;
                }

                // The filter is applied again per method, because PlanFixtures only ensured that
                // at least one method matches: with -k Radius, only the ArcTests methods whose
                // full name contains Radius run.
                foreach (var method in GetTestMethods(fixtureType).Where(
                    m => MatchesFilter(fixtureType.Name, m.Name, filter)))
                {
                    // A [TestCase] method runs once per case, with that case's arguments.
                    var cases = method.GetCustomAttributes<TestCaseAttribute>().ToList();
                    if (cases.Count == 0)
                        results.Add(RunSingleTest(fixture, fixtureType.Name, method, isIntegration));
                    foreach (var testCase in cases)
                        results.Add(RunSingleTest(fixture, fixtureType.Name, method, isIntegration, testCase.Arguments));
                }

                var oneTimeTearDown = GetLifecycleMethod<OneTimeTearDownAttribute>(fixtureType);
                try
                {
                    // A teardown failure is only logged: it adds no result and leaves the exit
                    // code alone, and Dispose still runs afterwards.
                    oneTimeTearDown?.Invoke(fixture, null);
                }
                catch (Exception ex)
                {
                    // Best-effort cleanup (e.g. removing fixture docs): log and move on.
                    var inner = ex is TargetInvocationException tie ? tie.InnerException : ex;
                    Log.Info($"  OneTimeTearDown failed: {inner?.Message}");
                }
                (fixture as IDisposable)?.Dispose();
            }

            return (results, integrationSkipped, benchmarkSkipped);
        }

        /// <summary>
        /// Decides, for each [TestFixture] type, whether it runs (and whether it counts as an
        /// integration fixture), while tallying how many were skipped per rule. Under --unit the
        /// integration rule is checked first.
        /// </summary>
        private static (List<(Type type, bool isIntegration)> fixtures,
                        int integrationSkipped, int benchmarkSkipped) PlanFixtures(
            IEnumerable<Type> fixtures, bool unitOnly, string filter)
        {
            // The rules apply in order, so each skipped fixture is tallied once; under --unit an
            // integration benchmark counts as integration-skipped, not benchmark-skipped.
            var planned = new List<(Type, bool)>();
            var integrationSkipped = 0;
            var benchmarkSkipped = 0;
            foreach (var fixtureType in fixtures)
            {
                var isIntegration = IsIntegrationFixture(fixtureType);
                if (unitOnly && isIntegration)
                {
                    integrationSkipped++;
                    continue;
                }
                // Benchmarks are dropped only when no filter is set. With any filter they run like
                // other fixtures if a test name matches, so -k Benchmarks selects any fixture or
                // method whose full name contains that text.
                if (string.IsNullOrEmpty(filter) && IsBenchmarkFixture(fixtureType))
                {
                    benchmarkSkipped++;
                    continue;
                }
                // A fixture with no matching test is dropped without being counted, so it is never
                // constructed and its OneTimeSetUp never runs.
                if (!string.IsNullOrEmpty(filter) && !GetTestMethods(fixtureType).Any(
                        m => MatchesFilter(fixtureType.Name, m.Name, filter)))
                {
                    continue;
                }
                planned.Add((fixtureType, isIntegration));
            }
            return (planned, integrationSkipped, benchmarkSkipped);
        }

        /// <summary>
        /// Takes public instance methods with [Test] or [TestCase], inherited ones included.
        /// [Explicit] methods are excluded here, so they never run, even when a filter names them
        /// exactly.
        /// </summary>
        private static IEnumerable<MethodInfo> GetTestMethods(Type fixtureType) =>
            fixtureType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                       .Where(m => m.GetCustomAttribute<TestAttribute>() != null
                                   || m.GetCustomAttributes<TestCaseAttribute>().Any())
                       .Where(m => m.GetCustomAttribute<ExplicitAttribute>() == null);

        /// <summary>
        /// Returns the first public instance method carrying the attribute, or null; when several
        /// carry it only one runs, and reflection does not promise which one.
        /// </summary>
        private static MethodInfo GetLifecycleMethod<TAttribute>(Type fixtureType)
            where TAttribute : Attribute =>
            fixtureType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                       .FirstOrDefault(m => m.GetCustomAttribute<TAttribute>() != null);

        /// <summary>
        /// Case-insensitive substring test on "Fixture.Method": the filter "tests.rad" matches
        /// ArcTests.Radius, and a null or empty filter matches everything.
        /// </summary>
        private static bool MatchesFilter(string fixtureName, string methodName, string filter) =>
            string.IsNullOrEmpty(filter)
            || $"{fixtureName}.{methodName}"
                   .IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Requires the exact category name, ignoring case, so [Category("Benchmarks")] does not
        /// count.
        /// </summary>
        private static bool IsBenchmarkFixture(Type fixtureType) =>
            fixtureType.GetCustomAttributes<CategoryAttribute>()
                       .Any(c => string.Equals(c.Name, "Benchmark", StringComparison.OrdinalIgnoreCase));

        private static bool IsIntegrationFixture(Type fixtureType)
        {
            // Ordinal, case-sensitive substring test on the namespace, so a namespace containing
            // "Integration" anywhere qualifies; otherwise the Integration category decides,
            // ignoring case.
            if (fixtureType.Namespace?.Contains("Integration") == true)
            {
                return true;
            }
            return fixtureType.GetCustomAttributes<CategoryAttribute>()
                .Any(c => string.Equals(c.Name, "Integration", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Prefer a constructor taking ISldWorks so fixtures may create SolidWorks documents;
        /// fall back to a parameterless constructor for pure unit tests.
        /// </summary>
        internal static object CreateFixture(Type fixtureType, ISldWorks swApp)
        {
            // Looks for a public constructor with exactly one ISldWorks parameter. Without one, a
            // public parameterless constructor is required, or CreateInstance throws. BuildProbe
            // builds its hosts by the same rule.
            var swCtor = fixtureType.GetConstructor(new[] { typeof(ISldWorks) });
            if (swCtor != null)
            {
                return swCtor.Invoke(new object[] { swApp });
            }
            return Activator.CreateInstance(fixtureType);
        }

        private static TestResult RunSingleTest(object fixture, string className,
            MethodInfo method, bool isIntegration, object[] arguments = null)
        {
            // Ignored tests return before SetUp runs and before the report buffer is touched.
            if (method.GetCustomAttribute<IgnoreAttribute>() != null)
            {
                return new TestResult(className, method.Name, "Skip",
                    "ignored via [Ignore] attribute", isIntegration);
            }

            TestReport.Take(); // lines left over from outside this test must never attach to it
            // The second Take collects only the lines written during SetUp, body and TearDown,
            // whether the test passed or not.
            return RunTestBody(fixture, className, method, isIntegration, arguments).WithReport(TestReport.Take());
        }

        /// <summary>
        /// Runs one test's SetUp/body/TearDown, converting the outcome into a result: assertion
        /// failures become "Fail", ignores and inconclusives "Skip", anything else "Error".
        /// </summary>
        internal static TestResult RunTestBody(object fixture, string className,
            MethodInfo method, bool isIntegration, object[] arguments = null)
        {
            try
            {
                // Each test runs in an isolated NUnit execution context.
                using (new TestExecutionContext.IsolatedContext())
                {
                    // TearDown runs whenever SetUp returned normally, whether or not the body
                    // did, so a failed test still puts back what SetUp changed.
                    var setUp = GetLifecycleMethod<SetUpAttribute>(fixture.GetType());
                    setUp?.Invoke(fixture, null);
                    try
                    {
                        method.Invoke(fixture, arguments);
                    }
                    finally
                    {
                        var tearDown = GetLifecycleMethod<TearDownAttribute>(fixture.GetType());
                        tearDown?.Invoke(fixture, null);
                    }
                }
                return new TestResult(className, method.Name, "Pass", null, isIntegration);
            }
            catch (TargetInvocationException outer)
            {
                // Reflection wraps every exception from the invoked methods, so the status comes
                // from the inner one. A failed assertion (AssertionException) gives Fail, and
                // Assert.Ignore (IgnoreException) and Assert.Inconclusive (InconclusiveException)
                // give Skip. Anything else gives Error, so a NullReferenceException reads
                // "NullReferenceException: ...".
                var inner = outer.InnerException;
                var status = inner is AssertionException ? "Fail"
                    : inner is IgnoreException || inner is InconclusiveException ? "Skip"
                    : "Error";
                return new TestResult(className, method.Name, status, Describe(inner), isIntegration);
            }
            catch (Exception ex) when (ex is TargetParameterCountException || ex is ArgumentException)
            {
                // The body could not be called with these arguments (none for a method that takes
                // parameters, or a case's values of the wrong type).
                return new TestResult(className, method.Name, "Error", Describe(ex), isIntegration);
            }
        }

        /// <summary>
        /// Formats a test failure for the report: NUnit assertion and ignore messages as they are,
        /// Python exceptions as their Python type (read under the GIL) and message, anything else
        /// as the exception class name and message.
        /// </summary>
        private static string Describe(Exception ex)
        {
            switch (ex)
            {
                case null:
                    return null;
                case AssertionException:
                case IgnoreException:
                    return ex.Message;
                case PythonNet.PythonException pex:
                    {
                        string type;
                        // Reading the exception's Python type touches a Python object and so needs
                        // the GIL; when no type is attached, fixed text stands in, and the message
                        // is read after the lock is released.
                        using (PythonNet.Py.GIL())
                        {
                            type = pex.Type?.ToString() ?? "a Python exception";
                        }
                        return $"{type}: {pex.Message}";
                    }
                default:
                    return $"{ex.GetType().Name}: {ex.Message}";
            }
        }

        /// <summary>
        /// When some types fail to load, keeps the ones that did and returns the failures instead
        /// of throwing; the null slots in ex.Types are the failed types. Messages are deduplicated,
        /// so ten types failing on the same missing dependency give one error.
        /// </summary>
        internal static (Type[] types, string[] loadErrors) GetTypesSafely(Assembly assembly)
        {
            try
            {
                return (assembly.GetTypes(), Array.Empty<string>());
            }
            catch (ReflectionTypeLoadException ex)
            {
                var types = ex.Types.Where(t => t != null).ToArray();
                var errors = ex.LoaderExceptions.Where(e => e != null).Select(e => e.Message).Distinct().ToArray();
                return (types, errors);
            }
        }

        /// <summary>
        /// Writes one line per result, then the message for non-passing results and every report
        /// line at a nine-space indent, then a totals line. The totals line is written even for an
        /// empty list ("0 passed, 0 failed, 0 skipped"). Returns the Fail plus Error count for the
        /// caller's exit code.
        /// </summary>
        private static int FormatResults(StringBuilder sb, List<TestResult> results)
        {
            int passed = 0, failed = 0, skipped = 0;

            foreach (var r in results)
            {
                // A status other than the four known ones prints [????] and is counted in none of
                // the totals.
                var statusIcon = r.Status switch
                {
                    "Pass" => "[PASS]",
                    "Fail" => "[FAIL]",
                    "Error" => "[ERROR]",
                    "Skip" => "[SKIP]",
                    _ => "[????]"
                };

                sb.AppendLine($"  {statusIcon} {r.ClassName}.{r.TestName}");

                if (r.Status != "Pass" && !string.IsNullOrEmpty(r.Message))
                {
                    sb.AppendLine($"         {r.Message}");
                }

                foreach (var line in r.Report)
                {
                    sb.AppendLine($"         {line}");
                }

                switch (r.Status)
                {
                    case "Pass": passed++; break;
                    case "Fail" or "Error": failed++; break;
                    case "Skip": skipped++; break;
                }
            }

            sb.AppendLine();
            sb.AppendLine($"Results: {passed} passed, {failed} failed, {skipped} skipped");

            return failed;
        }

        /// <summary>
        /// Repeats the Fail and Error rows from both sections at the end of the report, with their
        /// messages but without report lines; writes nothing when there are none.
        /// </summary>
        internal static void FormatFailureSummary(StringBuilder sb, IEnumerable<TestResult> results)
        {
            var failures = results.Where(r => r.Status is "Fail" or "Error").ToList();
            if (failures.Count == 0)
                return;

            sb.AppendLine();
            sb.AppendLine($"=== Failures ({failures.Count}) ===");
            foreach (var r in failures)
            {
                sb.AppendLine($"  [{r.Status.ToUpperInvariant()}] {r.ClassName}.{r.TestName}");
                if (!string.IsNullOrEmpty(r.Message))
                {
                    sb.AppendLine($"         {r.Message}");
                }
            }
        }

        // --- DebugTool: build a [SketchProbe] sketch for inspection ---

        /// <summary>
        /// Builds the [SketchProbe] named by <paramref name="slug"/> and leaves its document open;
        /// with no slug, lists the available probes. Returns { exitCode, text }.
        /// </summary>
        public object[] BuildProbe(string slug)
        {
            // Probes are rediscovered on every call. The result is a two-element array holding an
            // int exit code and then the text.
            var probes = DiscoverProbes();

            // A null, empty or whitespace slug lists the probes and still exits 0.
            if (string.IsNullOrWhiteSpace(slug))
            {
                return new object[] { 0, FormatProbeList(probes) };
            }

            // Exact, case-sensitive comparison; a slug that differs only in case gets the
            // not-found message plus the full list.
            var matches = probes.Where(p => p.Attr.Slug == slug).ToList();
            if (matches.Count == 0)
            {
                return new object[] { 1, $"No probe named '{slug}'.\n{FormatProbeList(probes)}" };
            }
            // Two probes with the same slug fail the call without building either of them.
            if (matches.Count > 1)
            {
                return new object[] { 1,
                    $"Duplicate probe slug '{slug}' ({matches.Count} definitions) — slugs must be unique." };
            }

            var entry = matches[0];
            object host;
            try
            {
                host = CreateFixture(entry.HostType, _swApp);
            }
            catch (Exception ex)
            {
                // Constructor exceptions arrive wrapped, so the inner message is used when there
                // is one.
                var inner = ex.InnerException ?? ex;
                return new object[] { 1, $"Failed to construct probe host {entry.HostType.Name}: {inner.Message}" };
            }

            // Snapshot the document count: a probe that throws mid-build may leave a partial
            // document open, so report it instead of failing silently.
            var docsBefore = _swApp.GetDocumentCount();
            try
            {
                entry.Method.Invoke(host, null);
            }
            catch (Exception ex)
            {
                var inner = ex is TargetInvocationException tie ? tie.InnerException : ex;
                // The active document is named as the leftover only when the open-document count
                // grew; the title is whichever document is active at that moment.
                var openDoc = _swApp.GetDocumentCount() > docsBefore ? ActiveDocTitle() : null;
                var suffix = openDoc != null ? $"\nPartial sketch left open: {openDoc}" : "";
                return new object[] { 1, $"Probe '{slug}' threw: {inner?.Message}{suffix}" };
            }

            // On success, the text names whatever document is active, or leaves the name out when
            // none is active or its title cannot be read.
            var title = ActiveDocTitle();
            var where = title != null ? $": {title}" : "";
            return new object[] { 0, $"Probe '{slug}' built; document left open{where}.\n"
                + "Inspect with `sw sketch debug` or in SolidWorks; close the part manually when done." };
        }

        /// <summary>
        /// Scans every concrete type, not only fixtures, and ignores load errors, so probes in
        /// types that failed to load are simply absent. Inherited public methods count too, so a
        /// probe declared on a base class is listed once per concrete subclass, with that subclass
        /// as its host.
        /// </summary>
        private List<ProbeInfo> DiscoverProbes()
        {
            var (types, _) = GetTypesSafely(typeof(TestRunner).Assembly);
            var probes = new List<ProbeInfo>();
            foreach (var type in types)
            {
                if (type.IsAbstract)
                {
                    continue;
                }
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    var attr = method.GetCustomAttribute<SketchProbeAttribute>();
                    if (attr != null)
                    {
                        probes.Add(new ProbeInfo(attr, method, type));
                    }
                }
            }
            // An ordinal sort by slug gives a stable listing and puts duplicate slugs next to each
            // other.
            return probes.OrderBy(p => p.Attr.Slug, StringComparer.Ordinal).ToList();
        }

        private static string FormatProbeList(List<ProbeInfo> probes)
        {
            if (probes.Count == 0)
            {
                return "  (no probes defined)";
            }
            var sb = new StringBuilder();
            sb.AppendLine($"Available sketch probes ({probes.Count}):");
            foreach (var p in probes)
            {
                var desc = string.IsNullOrEmpty(p.Attr.Description) ? "" : $" — {p.Attr.Description}";
                sb.AppendLine($"  {p.Attr.Slug}{desc}");
            }
            // TrimEnd drops the last newline so the list can be embedded inside the not-found
            // message.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns null when there is no active document, when it is not an IModelDoc2, or when the
        /// COM call throws.
        /// </summary>
        private string ActiveDocTitle()
        {
            try
            {
                return (_swApp.ActiveDoc as IModelDoc2)?.GetTitle();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Immutable record of one outcome. Status holds one of the strings Pass, Fail, Error or
        /// Skip as set in this class, and Report is never null.
        /// </summary>
        internal readonly struct TestResult
        {
            public readonly string ClassName;
            public readonly string TestName;
            public readonly string Status;
            public readonly string Message;
            public readonly bool IsIntegration;
            public readonly IReadOnlyList<string> Report;

            public TestResult(string className, string testName, string status,
                string message = null, bool isIntegration = false, IReadOnlyList<string> report = null)
            {
                ClassName = className;
                TestName = testName;
                Status = status;
                Message = message;
                IsIntegration = isIntegration;
                Report = report ?? Array.Empty<string>();
            }

            /// <summary>
            /// Returns a copy carrying the given lines, since readonly fields cannot be assigned
            /// after construction.
            /// </summary>
            public TestResult WithReport(IReadOnlyList<string> report) =>
                new TestResult(ClassName, TestName, Status, Message, IsIntegration, report);

            /// <summary>
            /// Used for rows that are not a test method, with placeholders such as "(fixture)" or
            /// "Discovery" as the test name.
            /// </summary>
            public static TestResult Error(string className, string testName, string message, bool isIntegration) =>
                new TestResult(className, testName, "Error", message, isIntegration);
        }

        /// <summary>
        /// Pairs a probe's attribute and method with the concrete type it was found on; BuildProbe
        /// constructs that type as the host.
        /// </summary>
        private readonly struct ProbeInfo
        {
            public readonly SketchProbeAttribute Attr;
            public readonly MethodInfo Method;
            public readonly Type HostType;

            public ProbeInfo(SketchProbeAttribute attr, MethodInfo method, Type hostType)
            {
                Attr = attr;
                Method = method;
                HostType = hostType;
            }
        }
    }
}
