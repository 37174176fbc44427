/*
 * Runs both pass checks against a live sketch and asserts the reason each returns, with null
 * meaning the steps may go ahead. Each hold test saves SketchEvents' static probes and swaps in a
 * panel probe that always answers true plus a running-command lookup through AddinCore. The saved
 * delegates are restored in finally so later tests see the originals.
 */
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Core.Sketch;
using static Fennetec.Addin.SW.Python.SolidWorksAdapter;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration.Sketch;

// Exercises the two checks run before the solver steps of a pass: whether the pass is out of date
// (SketchEvents.WhyPassOutOfDate) and whether the steps must be held back while the user is busy
// (SketchEvents.PassStepHold). Both are plain methods, so they are called here directly. The probes
// SketchEvents consults are stubbed for the duration of a test and restored afterwards.
[TestFixture]
[Category("Integration")]
public class PassCheckTests
{
    /// <summary>
    /// Command id passed to RunCommand. The test runs it twice, expecting the first call to arm the
    /// tool and the second to disarm it.
    /// </summary>
    private const int SmartDimensionCommand = 38;

    private readonly ISldWorks _swApp;

    public PassCheckTests(ISldWorks swApp)
    {
        _swApp = swApp;
    }

    [Test]
    public void WhyPassOutOfDate_OnceAnotherSketchIsBeingEdited_SaysSo()
    {
        using var fixture = new SketchFixture(_swApp, Plane.Front);
        // WhyPassOutOfDate looks the sketch up by this id, so Register must come first. Unregister
        // in finally runs even if an assert fails.
        var sketchId = SketchContextRegistry.Register(fixture);
        try
        {
            // Edited sketch still active - nothing to bail on.
            Assert.That(SketchEvents.WhyPassOutOfDate(sketchId, SketchEvents.ChangeCount), Is.Null,
                "A pass for the sketch being edited should be up to date");

            // A second plane sketch becomes the one being edited.
            fixture.SwitchToPlane(Plane.Top);
            // The current ChangeCount is passed in both calls, so the differing answer comes from
            // switching the edited sketch to the Top plane.
            Assert.That(SketchEvents.WhyPassOutOfDate(sketchId, SketchEvents.ChangeCount),
                Is.EqualTo("its sketch is no longer the one being edited"));
        }
        finally
        {
            SketchContextRegistry.Unregister(sketchId);
        }
    }

    [Test]
    public void PassStepHold_WhileALineIsSelected_HoldsTheSteps_UntilTheSelectionClears()
    {
        // The probes are static and shared, so they are saved first. Forcing the panel probe to
        // true makes the result depend on the selection and the running command.
        var panelActiveProbe = SketchEvents.PanelActiveProbe;
        var commandInfoProbe = SketchEvents.CommandInfoProbe;
        SketchEvents.PanelActiveProbe = () => true;
        SketchEvents.CommandInfoProbe = app => AddinCore.GetRunningCommandInfo(app);
        try
        {
            using var fixture = new SketchFixture(_swApp);
            var line = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0, 0);
            fixture.Doc.ClearSelection2(true);

            Assert.That(SketchEvents.PassStepHold(_swApp), Is.Null,
                "Nothing selected, no command: the steps should run");

            ((SketchSegment)line).Select4(false, null);

            // The reason includes the selection count, here 1 for the single line.
            Assert.That(SketchEvents.PassStepHold(_swApp), Is.EqualTo("the user is not idle in the sketch (1 selected)"));

            fixture.Doc.ClearSelection2(true);
            Assert.That(SketchEvents.PassStepHold(_swApp), Is.Null,
                "Once the selection clears, the steps should run");
        }
        finally
        {
            SketchEvents.PanelActiveProbe = panelActiveProbe;
            SketchEvents.CommandInfoProbe = commandInfoProbe;
        }
    }

    [Test]
    public void PassStepHold_WhileSmartDimensionIsArmed_HoldsTheSteps_UntilItIsDisarmed()
    {
        var panelActiveProbe = SketchEvents.PanelActiveProbe;
        var commandInfoProbe = SketchEvents.CommandInfoProbe;
        SketchEvents.PanelActiveProbe = () => true;
        SketchEvents.CommandInfoProbe = app => AddinCore.GetRunningCommandInfo(app);
        try
        {
            using var fixture = new SketchFixture(_swApp);
            fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0.05, 0);
            fixture.Doc.ClearSelection2(true);

            Assert.That(SketchEvents.PassStepHold(_swApp), Is.Null,
                "Nothing armed: the steps should run");

            Assert.That(_swApp.RunCommand(SmartDimensionCommand, ""), Is.True, "arm");
            Assert.That(SketchEvents.PassStepHold(_swApp), Is.EqualTo("Smart Dimension is armed"));

            // Running the same command again is expected to disarm it, after which no hold should
            // be reported.
            Assert.That(_swApp.RunCommand(SmartDimensionCommand, ""), Is.True, "disarm");
            Assert.That(SketchEvents.PassStepHold(_swApp), Is.Null,
                "Once Smart Dimension is disarmed, the steps should run");
        }
        finally
        {
            SketchEvents.PanelActiveProbe = panelActiveProbe;
            SketchEvents.CommandInfoProbe = commandInfoProbe;
        }
    }
}
