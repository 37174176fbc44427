/*
 * Start program: plays the CAD host's part. It creates the host stand-in, loads the add-in's real
 * AddinCore on it (Start, then BuildUI with the add-in's cookie), lets the idle loop run, drives a
 * sketch session (the tab's command clicked, a new part, a sketch with two lines, a solve, the
 * first suggestion accepted as the palette's Accept would, the sketch closed) and unloads the
 * add-in (TeardownUI, then Stop). WPF does not run here, so the host also plays the user's open
 * palette.
 * With --test [--unit] [-k filter] it runs the add-in's in-host test runner in the loaded host,
 * on a second AddinCore set up with InitForTests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Fennetec.Addin.SW;
using Fennetec.Addin.SW.Core.Sketch;
using Fennetec.Addin.SW.Python;
using SolidWorks.Interop.sldworks;

internal static class Program
{
    private const int AddinCookie = 1;

    private static int Main(string[] args)
    {
        var app = new SldWorks();
        var core = new AddinCore();
        core.Start(app, IntPtr.Zero);
        try
        {
            if (Array.IndexOf(args, "--test") >= 0)
            {
                var tests = new AddinCore();
                tests.InitForTests(app);
                var k = Array.IndexOf(args, "-k");
                var result = tests.RunTestsFiltered(Array.IndexOf(args, "--unit") >= 0, k >= 0 ? args[k + 1] : null);
                Console.WriteLine(result[1]);
                return (int)result[0];
            }
            core.BuildUI(AddinCookie);
            return SketchSession(app) ? 0 : 1;
        }
        finally
        {
            // The host's unload of an add-in: its UI first, then the add-in.
            core.TeardownUI();
            core.Stop();
        }
    }

    /// <summary>Runs the host's idle loop until the condition holds or the time is up.</summary>
    private static bool IdleUntil(SldWorks app, Func<bool> done, int timeoutMs)
    {
        var clock = Stopwatch.StartNew();
        var host = MainThread.Host as ManagedIdleHost;
        while (!done())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) return false;
            app.RaiseIdle();
            if (host != null) host.WaitForWake(50); else System.Threading.Thread.Sleep(50);
        }
        return true;
    }

    private static bool SketchSession(SldWorks app)
    {
        var tabs = app.GetCommandManager(AddinCookie).Tabs;
        foreach (var tab in tabs)
            Console.WriteLine($"host: tab '{tab.Name}'");
        // The user clicks the tab's command once (it opens the palette where WPF runs).
        var command = tabs[0].Boxes[0].Commands[0].Id;
        Console.WriteLine($"host: command {command} clicked: {(app.ClickCommand(command) ? "ran" : "did not run")}");

        // WPF does not run here, so the add-in's palette (UIManager) is not created. The host plays
        // the user with the palette open: it reports it open, keeps the list the palette would
        // show, and accepts through the same callback as the palette's Accept button.
        SketchEvents.PanelActiveProbe = () => true;
        List<SuggestionReference> shown = null;
        var toPanel = SolidWorksAdapter.OnSuggestionsUpdated;
        SolidWorksAdapter.OnSuggestionsUpdated = list => { shown = list; toPanel?.Invoke(list); };

        var doc = (PartDoc)app.NewDocument("Part", 0, 0, 0);
        doc.SketchManager.InsertSketch(true);
        doc.SketchManager.CreateLine(0, 0, 0, 0.05, 0.0004, 0);
        doc.SketchManager.CreateLine(0.05, 0.0004, 0, 0.0502, 0.03, 0);
        doc.RaiseSketchSolveNotify();
        var sketch = (Sketch)doc.SketchManager.ActiveSketch;
        int before = sketch.RelationManager.GetRelationsCount(0);
        Console.WriteLine($"host: sketch '{((Feature)sketch).Name}' with 2 lines, {before} relations");

        if (!IdleUntil(app, () => shown != null && shown.Count > 0, 60000))
        {
            Console.WriteLine("host: no suggestion was offered");
            return false;
        }
        foreach (var s in shown) Console.WriteLine($"host: suggestion {s.Name}");
        Console.WriteLine($"host: accepting '{shown[0].Name}'");
        SolidWorksAdapter.OnAcceptSuggestion?.Invoke(shown[0].Id);
        bool changed = IdleUntil(app, () => sketch.RelationManager.GetRelationsCount(0) > before, 30000);
        Console.WriteLine($"host: sketch now has {sketch.RelationManager.GetRelationsCount(0)} relations");

        doc.SketchManager.InsertSketch(true);
        IdleUntil(app, () => false, 300);
        return changed;
    }
}
