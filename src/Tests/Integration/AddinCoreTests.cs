/*
 * The add-in as the host runs it: BuildUI puts the Fennetec tab with the Sketch Helper command on
 * the part workspace and TeardownUI takes both away; a started add-in offers suggestions for a
 * sketch on its idle loop, and accepting one (as the palette's Accept does) adds a relation to
 * that sketch. UpdaterManager hands a staged update on as Staged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Fennetec.Addin.SW.Core.Sketch;
using Fennetec.Addin.SW.Python;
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
        public void BuildUI_AddsTheTabWithTheLaunchCommand_TeardownUIRemovesIt()
        {
            var app = new SldWorks();
            var core = new AddinCore();
            core.InitForTests(app);
            core.BuildUI(5);
            var commands = app.GetCommandManager(5);
            Assert.That(commands.Tabs, Has.Count.EqualTo(1).And.Some.Property("Name").EqualTo("Fennetec"));
            Assert.That(commands.Groups, Has.Count.EqualTo(1), "the launch command's group");
            core.TeardownUI();
            Assert.That(commands.Tabs, Is.Empty);
            Assert.That(commands.Groups, Is.Empty);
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
                    var relations = ((SolidWorks.Interop.sldworks.Sketch)fixture.ActiveSketch).RelationManager;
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
        public void UpdaterManager_ReportsAStagedUpdate()
        {
            var dir = Path.Combine(Path.GetTempPath(), "fennetec_update_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "staged"), "");
            // The updater reads Python's environment, which Python copied when it started.
            using (Py.GIL()) Py.Import("os").GetAttr("environ").SetItem("FENNETEC_UPDATE_DIR", new PyString(dir));
            var statuses = new List<UpdaterStatus>();
            var updater = new UpdaterManager(s => { lock (statuses) statuses.Add(s); });
            try
            {
                Assert.That(updater.Initialize(), Is.True);
                var clock = Stopwatch.StartNew();
                while (clock.ElapsedMilliseconds < 10000) { lock (statuses) if (statuses.Count > 0) break; Thread.Sleep(20); }
                Assert.That(statuses, Is.EqualTo(new[] { UpdaterStatus.Staged }));
            }
            finally
            {
                updater.Dispose();
                using (Py.GIL()) Py.Import("os").GetAttr("environ").DelItem("FENNETEC_UPDATE_DIR");
                Directory.Delete(dir, true);
            }
        }
    }
}
