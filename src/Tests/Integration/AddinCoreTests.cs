/*
 * The add-in as the host runs it: BuildUI puts the Fennetec tab with the Sketch Helper command on
 * the part workspace, a click on the command reaches LaunchPanel, and TeardownUI takes both away;
 * a bug report is saved with its screenshot field; a started add-in offers suggestions for a
 * sketch on its idle loop, and accepting one (as the palette's Accept does) adds a relation to
 * that sketch. UpdaterManager hands a staged update on as Staged, from the variable's folder or by
 * default from the one beside the preferences.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Fennetec.Addin.SW.Core.Sketch;
using Fennetec.Addin.SW.Python;
using Fennetec.Addin.SW.Telemetry;
using Fennetec.Addin.SW.UI;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration
{
    [TestFixture]
    [Category("Integration")]
    public class AddinCoreTests
    {
        private readonly ISldWorks _swApp;
        public AddinCoreTests(ISldWorks swApp) { _swApp = swApp; }

        [Test]
        public void BuildUI_AddsTheTabWhoseCommandLaunchesThePanel_TeardownUIRemovesIt()
        {
            var app = new SldWorks();
            var core = new AddinCore();
            core.InitForTests(app);
            core.BuildUI(5);
            var commands = app.GetCommandManager(5);
            Assert.That(commands.Tabs, Has.Count.EqualTo(1).And.Some.Property("Name").EqualTo("Fennetec"));
            Assert.That(commands.Groups, Has.Count.EqualTo(1), "the launch command's group");
            // The host calls the command's callbacks by name; with no palette here, LaunchPanel logs so.
            var marker = Guid.NewGuid().ToString();
            Log.Info(marker);
            Assert.That(app.ClickCommand(commands.Tabs[0].Boxes[0].Commands[0].Id), Is.True, "the command is enabled");
            var log = TelemetryBridge.ReadLatestLogTail();
            Assert.That(log.Substring(log.IndexOf(marker)), Does.Contain("LaunchPanel"));
            core.TeardownUI();
            Assert.That(commands.Tabs, Is.Empty);
            Assert.That(commands.Groups, Is.Empty);
        }

        // Before StartedAddin_..., whose Stop ends the telemetry worker for the rest of the run.
        [Test]
        public void BugReport_IsSavedWithItsScreenshotField()
        {
            var dir = SetPythonFolder("FENNETEC_PREFS_DIR");
            try
            {
                TelemetryBridge.SendBugReport("the sketch froze");
                var reports = Path.Combine(dir, "bug_reports");
                string report = null;
                // "events" is written last.
                WaitUntil(() => Directory.Exists(reports) && (report = Directory.GetFiles(reports)
                    .Select(File.ReadAllText).FirstOrDefault(t => t.Contains("\"events\""))) != null);
                // No window is captured here (no host window handle), which the report keeps as null.
                Assert.That(report, Does.Contain("the sketch froze").And.Contain("\"screenshot\": null"));
            }
            finally { ClearPythonFolder("FENNETEC_PREFS_DIR", dir); }
        }

        [Test]
        public void StartedAddin_OffersSuggestionsOnIdle_AndAcceptingOneAddsARelation()
        {
            var app = new SldWorks();
            var core = new AddinCore();
            core.Start(app, IntPtr.Zero);
            try
            {
                // No palette runs here (WPF); play the user with it open, as the start program does.
                SketchEvents.PanelActiveProbe = () => true;
                List<SuggestionReference> shown = null;
                SolidWorksAdapter.OnSuggestionsUpdated = list => shown = list;
                using (var fixture = new SketchFixture(app))
                {
                    fixture.SketchMgr.CreateLine(0, 0, 0, 0.05, 0.0004, 0);
                    fixture.SketchMgr.CreateLine(0.05, 0.0004, 0, 0.0502, 0.03, 0);
                    var relations = fixture.ActiveSketch.RelationManager;
                    int before = relations.GetRelationsCount(0);

                    Assert.That(IdleUntil(app, () => shown != null && shown.Count > 0), Is.True, "suggestions offered");
                    SolidWorksAdapter.OnAcceptSuggestion(shown[0].Id);
                    Assert.That(IdleUntil(app, () => relations.GetRelationsCount(0) > before), Is.True,
                        "accepting " + shown[0].Name + " adds a relation");
                }
            }
            finally
            {
                core.Stop();
                SolidWorksAdapter.OnSuggestionsUpdated = null;
                // Stop resets the adapter; give the test runner's setup back.
                new AddinCore().InitForTests(_swApp);
            }
        }

        private static bool IdleUntil(SldWorks app, Func<bool> done, int timeoutMs = 30000)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > timeoutMs) return false;
                app.RaiseIdle();
                Thread.Sleep(20);
            }
            return true;
        }

        [Test]
        public void UpdaterManager_ReportsAStagedUpdate() => AssertStagedUpdateReported("FENNETEC_UPDATE_DIR", "");

        [Test]
        public void UpdaterManager_ReportsAStagedUpdateBesideThePreferences()
            => AssertStagedUpdateReported("FENNETEC_PREFS_DIR", "updates");

        private static void AssertStagedUpdateReported(string variable, string folder)
        {
            var dir = SetPythonFolder(variable);
            Directory.CreateDirectory(Path.Combine(dir, folder));
            File.WriteAllText(Path.Combine(dir, folder, "staged"), "");
            var statuses = new List<UpdaterStatus>();
            var updater = new UpdaterManager(s => { lock (statuses) statuses.Add(s); });
            try
            {
                Assert.That(updater.Initialize(), Is.True);
                WaitUntil(() => { lock (statuses) return statuses.Count > 0; });
                Assert.That(statuses, Is.EqualTo(new[] { UpdaterStatus.Staged }));
            }
            finally
            {
                updater.Dispose();
                ClearPythonFolder(variable, dir);
            }
        }

        /// <summary>Polls until the condition holds or 10 s are up.</summary>
        private static void WaitUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 10000) Thread.Sleep(20);
        }

        /// <summary>
        /// A new folder set as a variable of Python's environment, which Python copied when it
        /// started.
        /// </summary>
        private static string SetPythonFolder(string variable)
        {
            var dir = Path.Combine(Path.GetTempPath(), "fennetec_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (Py.GIL()) Py.Import("os").GetAttr("environ").SetItem(variable, new PyString(dir));
            return dir;
        }

        private static void ClearPythonFolder(string variable, string dir)
        {
            using (Py.GIL()) Py.Import("os").GetAttr("environ").DelItem(variable);
            Directory.Delete(dir, true);
        }
    }
}
