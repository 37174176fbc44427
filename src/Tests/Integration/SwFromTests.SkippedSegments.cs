/*
 * Reads live sketches through SwFrom.Read and checks which curves, constraints and omission notes
 * reach the design sketch when the input holds splines, spline or text patterns, sketch text, or a
 * converter made to fail. Each test opens a disposable SketchFixture, draws geometry with the
 * sketch manager, sometimes adds relations through the selection, reads with a fresh EntityCache,
 * and inspects the result through helpers such as GetCurveTypes, GetOmissions and
 * CountPatternConstraints. The failure tests change Python-side behaviour under the GIL: one swaps
 * a constructor through DesignStubs, and one replaces the design module's Sketch and puts it back
 * in a finally block. Several tests end by checking that the read sketch pickles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using NLog;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    ///     Integration tests for <see cref="SwFrom"/>: reading SOLIDWORKS sketches into the
    ///     design's sketch, including how unsupported or failing SOLIDWORKS geometry is handled.
    /// </summary>
    public partial class SwFromTests
    {
        /// <summary>
        /// Three fit points should give one FittedSpline with three controls, and the controls are
        /// checked to be a plain Python list before the pickle check runs.
        /// </summary>
        [Test]
        public void ReadSketch_Spline_Pickles() {
            using (var fixture = new SketchFixture(_swApp)) {
                // CreateSpline takes a flat array of x, y, z triples, so these nine values are
                // three points: (0, 0), (0.02, 0.03) and (0.05, 0.02).
                fixture.SketchMgr.CreateSpline(new double[] {
                    0, 0, 0,
                    0.02, 0.03, 0,
                    0.05, 0.02, 0
                });

                var designSketchObj = SwFrom.Read(fixture.ActiveSketch,
                    fixture, new EntityCache());
                Assert.That(designSketchObj, Is.Not.Null, "The sketch should read");
                Assert.That(GetCurveTypes(designSketchObj), Is.EqualTo(new[] { "FittedSpline" }));

                // isinstance and len run on Python objects, so the GIL is held for the whole
                // block.
                using (Py.GIL()) {
                    dynamic builtins = Py.Import("builtins");
                    dynamic curve = GetFirstCurve(designSketchObj);
                    Assert.That(
                        (bool)builtins.isinstance(curve.controls, builtins.list),
                        Is.True, "The controls should be a Python list");
                    Assert.That((int)builtins.len(curve.controls),
                        Is.EqualTo(3), "One control per spline point");
                }

                AssertSketchPickles(designSketchObj);
            }
        }

        /// <summary>
        /// Draws a seed circle of radius 0.010 at the origin and hands it to SketchPatterns.Linear.
        /// The angle and withDimensions arguments pass straight through, with defaults of 0 and
        /// false.
        /// </summary>
        static void CreateLinearCirclePattern(SketchFixture fixture,
                double angle = 0, bool withDimensions = false) {
            var seed = fixture.SketchMgr.CreateCircleByRadius(0, 0, 0, 0.010);
            SketchPatterns.Linear(fixture, seed, angle, withDimensions);
        }

        [Test]
        public void ReadSketch_ApiSplinePattern_ReadsCopiesAsFreeSplines() {
            // Spline copies are never tied back to the seed by SOLIDWORKS - no PATTERNED
            // relation, nothing ties the copy's poles to the seed's - so each copy reads as
            // its own free fitted spline.
            using (var fixture = new SketchFixture(_swApp)) {
                // The seed uses the same three-point layout as the spline test, scaled smaller so
                // the copies fit.
                var seed = fixture.SketchMgr.CreateSpline(new double[] {
                    0, 0, 0,
                    0.010, 0.015, 0,
                    0.020, 0.010, 0
                });

                SketchPatterns.Linear(fixture, seed);

                // This checks the premise of the test: if the sketch held a PATTERNED relation,
                // the read below would not be exercising the free-spline path.
                Assert.That(
                    SwFrom.SketchRelations(fixture.ActiveSketch)
                        .Any(r => r.GetRelationType() == (int)swSketchRelationType_e.swSketchREL_PATTERNED),
                    Is.False, "SOLIDWORKS should add no PATTERNED relation for the spline copies");

                var designSketchObj = SwFrom.Read(fixture.ActiveSketch,
                    fixture, new EntityCache());
                Assert.That(designSketchObj, Is.Not.Null, "The sketch should read");
                // Three entries are expected, the seed plus two copies, so Linear is expected to
                // make two copies here, as in the text pattern test.
                Assert.That(GetCurveTypes(designSketchObj),
                    Is.EqualTo(new[] { "FittedSpline", "FittedSpline", "FittedSpline" }),
                    "The seed spline and its two copies");

                // Both counts must be zero, which shows the reader built no pattern constraint
                // from the three independent splines.
                var patternCounts = CountPatternConstraints(designSketchObj).counts;
                Assert.That(patternCounts.rectangular, Is.EqualTo(0), "No RectangularPatternConstraint");
                Assert.That(patternCounts.circular, Is.EqualTo(0), "No CircularPatternConstraint");
                AssertSketchPickles(designSketchObj);
            }
        }

        [Test]
        public void ReadSketch_WithSketchText_SkipsTheText() {
            // SketchSegment.type == 4 (text) is omitted by SwRegistry; this pins
            // the behaviour and that the text doesn't take the sketch down with it.
            using (var fixture = new SketchFixture(_swApp)) {
                // The line gives the sketch one convertible curve, so the read has something to
                // return besides the text.
                fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0.05, 0);
                fixture.Doc.ClearSelection2(true);
                // A null result would mean no text was inserted, so the setup is checked before
                // anything depends on it.
                Assert.That(fixture.Doc.InsertSketchText(0, 0.1, 0, "Fennetec",
                        0, 0, 0, 100, 100),
                    Is.Not.Null, "SOLIDWORKS should insert the text");

                // One text insert may produce more than one segment, so the omission check below
                // expects one note per text segment and not a fixed count.
                var textSegments = GetTextSegments(fixture);
                Assert.That(textSegments, Is.Not.Empty,
                    "The text should be one of the sketch's segments");
                foreach (var seg in textSegments) {
                    object fromText = null;
                    // Each segment goes straight to the registry with its own cache, so the skip
                    // is shown once at converter level and again at sketch level.
                    Assert.DoesNotThrow(() => { fromText = SwRegistry.FromSw(seg, fixture, new EntityCache()); },
                        "The registry should skip the text, not throw");
                    Assert.That(fromText, Is.Null, "The text should convert to nothing");
                }

                var designSketchObj = SwFrom.Read(fixture.ActiveSketch,
                    fixture, new EntityCache());
                Assert.That(designSketchObj, Is.Not.Null, "The sketch should read");
                Assert.That(GetCurveTypes(designSketchObj), Is.EqualTo(new[] { "Line" }),
                    "The line is the only curve");
                // The notes must equal "sketch text" repeated once per text segment, so any other
                // note, or a missing one, fails the test.
                Assert.That(GetOmissions(designSketchObj),
                    Is.EqualTo(Enumerable.Repeat("sketch text", textSegments.Count)),
                    "Each skipped text should be noted on the sketch");

                AssertSketchPickles(designSketchObj);
            }
        }

        [Test]
        public void ReadSketch_OmissionNoteFails_StillReturnsTheSketch() {
            // A sketch's read_omissions is plain data the script can replace with anything its
            // own type allows - if its append fails the omission isn't recorded, but
            // that must not be able to fail a read that succeeded.
            using (var fixture = new SketchFixture(_swApp)) {
                fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0.05, 0);
                fixture.Doc.ClearSelection2(true);
                Assert.That(fixture.Doc.InsertSketchText(0, 0.1, 0, "Fennetec",
                        0, 0, 0, 100, 100),
                    Is.Not.Null, "SOLIDWORKS should insert the text");

                // The GIL stays held through the whole swap, because reading attributes, setting
                // them and running Python code all touch Python objects.
                using (Py.GIL()) {
                    var designModule = (PyObject)DesignModule.Design;
                    using (var originalSketch = designModule.GetAttr("Sketch")) {
                        using (var scope = Py.CreateScope()) {
                            // The real Sketch constructor is passed in as original, so the wrapper
                            // still builds a real sketch and replaces only its read_omissions.
                            scope.Set("original", originalSketch);
                            // A list type whose append raises.
                            scope.Exec(
                                "class RefusingList(list):\n" +
                                "  def append(self, item):\n" +
                                "    raise RuntimeError('append fails on purpose')\n" +
                                "def refusing_sketch(*args, **kwargs):\n" +
                                "  sketch = original(*args, **kwargs)\n" +
                                "  sketch.read_omissions = RefusingList()\n" +
                                "  return sketch\n");
                            using (var refusing = scope.Get("refusing_sketch")) {
                                // This swap only has an effect if the read builds its sketch
                                // through this module attribute; the logged error checked below
                                // shows that it does.
                                designModule.SetAttr("Sketch", refusing);
                                dynamic designSketchObj = null;
                                List<string> messages;
                                try {
                                    messages = CaptureLog(LogLevel.Error,
                                        () => designSketchObj = SwFrom.Read(fixture.ActiveSketch,
                                            fixture, new EntityCache()));
                                }
                                finally {
                                    // The finally block restores the real Sketch even if the read
                                    // or the log capture throws, so later tests are not left with
                                    // the refusing constructor.
                                    designModule.SetAttr("Sketch", originalSketch);
                                }

                                Assert.That(designSketchObj, Is.Not.Null,
                                    "A note that can't be written should not fail the read");
                                Assert.That(GetCurveTypes(designSketchObj), Is.EqualTo(new[] { "Line" }),
                                    "The line should still read");
                                // The error must begin with the omission message for sketch text,
                                // which shows that the failing append was caught and logged and
                                // did not end the read.
                                Assert.That(messages.Where(line =>
                                    line.StartsWith("ERROR Could not note an omission on the " +
                                        "sketch: sketch text")), Is.Not.Empty,
                                    "The failed note should be logged at ERROR");
                                // The RefusingList never accepts an item, so the sketch ends with
                                // no omissions recorded.
                                Assert.That(GetOmissions(designSketchObj), Is.Empty);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// If GetSketchSegments gives no array, the empty fallback makes the helper return an empty
        /// list. Only segments whose type is the text type are kept.
        /// </summary>
        static List<SketchSegment> GetTextSegments(SketchFixture fixture) {
            return ((fixture.ActiveSketch.GetSketchSegments() as object[]) ?? new object[0])
                .OfType<SketchSegment>()
                .Where(seg => seg.GetType() == (int)swSketchSegments_e.swSketchTEXT).ToList();
        }

        [Test]
        public void ReadSketch_TextPattern_SkipsThePattern() {
            // Text has no geometry the converter can handle: each text segment is skipped,
            // and the text pattern's relations form no group of copies.
            using (var fixture = new SketchFixture(_swApp)) {
                // The line sits below the text and is the only geometry the reader can convert.
                fixture.SketchMgr.CreateLine(0, -0.05, 0, 0.02, -0.05, 0);
                fixture.Doc.ClearSelection2(true);
                var textFeature = fixture.Doc.InsertSketchText(0, 0, 0, "AB",
                    0, 0, 0, 100, 100) as SketchText;
                Assert.That(textFeature, Is.Not.Null, "SOLIDWORKS should insert the text");
                // Bigger text, so the pattern copies have room to make.
                var textFormat = (TextFormat)textFeature.GetTextFormat();
                textFormat.CharHeight = 0.010;
                textFeature.SetTextFormat(false, textFormat);

                // FirstOrDefault yields null when no text segment exists, and the assertion turns
                // that into a clear failure.
                var seed = GetTextSegments(fixture).FirstOrDefault();
                Assert.That(seed, Is.Not.Null, "The text should be one of the sketch's segments");

                SketchPatterns.Linear(fixture, seed);
                Assert.That(GetTextSegments(fixture), Has.Count.EqualTo(3),
                    "The seed text and its two copies");
                var sketchRelations = SwFrom.SketchRelations(fixture.ActiveSketch);
                Assert.That(
                    sketchRelations.Any(r => r.GetRelationType() == (int)swSketchRelationType_e.swSketchREL_PATTERNED),
                    Is.True, "SOLIDWORKS should tie the copies to the seed text");
                // Given the PATTERNED relations, GroupCopiesBySource must return no group, so the
                // reader has no text pattern to rebuild.
                Assert.That(SwFrom.GroupCopiesBySource(fixture, sketchRelations,
                        (int)swSketchRelationType_e.swSketchREL_PATTERNED), Is.Empty,
                    "The text pattern's relations should form no group");

                var designSketchObj = SwFrom.Read(fixture.ActiveSketch,
                    fixture, new EntityCache());
                Assert.That(designSketchObj, Is.Not.Null, "The sketch should read");
                Assert.That(GetCurveTypes(designSketchObj), Is.EqualTo(new[] { "Line" }),
                    "The line is the only curve");

                AssertSketchPickles(designSketchObj);
            }
        }

        [Test]
        public void ReadSketch_ConverterThrows_SkipsOnlyThatSegment() {
            // A converter that throws costs its segment, nothing more: a linear pattern of
            // circles plus a line plus two splines, where the SplineControl constructor raises
            // for one spline. The other spline converts, the line is untouched and the
            // pattern is untouched.
            using (var fixture = new SketchFixture(_swApp)) {
                // The pattern is drawn first, and the line and the two splines are added outside
                // it.
                CreateLinearCirclePattern(fixture);
                fixture.SketchMgr.CreateLine(0, -0.05, 0, 0.1, -0.05, 0);
                fixture.SketchMgr.CreateSpline(new double[] {
                    0, 0.05, 0,
                    0.02, 0.08, 0,
                    0.05, 0.07, 0
                });
                fixture.SketchMgr.CreateSpline(new double[] {
                    0.06, 0.05, 0,
                    0.08, 0.08, 0,
                    0.1, 0.07, 0
                });

                using (Py.GIL()) {
                    dynamic designSketchObj = null;
                    List<string> warnings = null;
                    // With onlyFirstCall set, only the first SplineControl construction raises.
                    // The returned count is then 1 failed call plus 3 calls for the other spline's
                    // three points, which makes 4.
                    var controlCalls = DesignStubs.WithFailingConstructor("SplineControl", () => {
                        warnings = CaptureLog(LogLevel.Warn,
                            () => designSketchObj = SwFrom.Read(fixture.ActiveSketch,
                                fixture, new EntityCache()));
                    }, onlyFirstCall: true);

                    Assert.That(designSketchObj, Is.Not.Null, "The sketch should read");
                    // The expected prefix is built from the enum value, so it tracks the numeric
                    // segment type that the reader logs.
                    var skipMessage = $"Skipping SketchSegment type {(int)swSketchSegments_e.swSketchSPLINE}";
                    // The skip reports which segment type was skipped and the error that stopped it.
                    Assert.That(warnings.Any(line => line.StartsWith("WARN " + skipMessage) &&
                            line.Contains("SplineControl fails on purpose")), Is.True,
                        "The skip should log a WARN line naming the spline type and the error");
                    Assert.That(controlCalls, Is.EqualTo(4), "One spline stops at its raise; the other builds all 3 controls");
                    // EquivalentTo ignores order, since the pattern's circles and the other curves
                    // may be read in any sequence.
                    Assert.That(GetCurveTypes(designSketchObj),
                        Is.EquivalentTo(new[] { "Line", "FittedSpline",
                            "Circle", "Circle", "Circle" }),
                        "Only the spline whose converter raised should be skipped");
                    Assert.That(CountPatternConstraints(designSketchObj).Item2.Item2, Is.EqualTo(1),
                        "A skip outside the pattern should keep the pattern");
                    // Exactly one note is expected, naming the spline's type number and saying its
                    // read threw.
                    Assert.That(GetOmissions(designSketchObj), Is.EqualTo(new[] {
                            $"a segment of type {(int)swSketchSegments_e.swSketchSPLINE}: its read threw" }),
                        "The skipped spline should be noted on the sketch");
                    AssertPicklesUnsuppressed(designSketchObj, "RectangularPatternConstraint", 3);
                }
            }
        }

        [Test]
        public void ReadSketch_ConverterThrows_DropsThatSegmentsTangent() {
            // The skipped segment took part in a constraint: its relation is dropped (the
            // converter never saw it), every other constraint on the sketch survives.
            using (var fixture = new SketchFixture(_swApp)) {
                var line = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0, 0);
                var circle = fixture.SketchMgr.CreateCircleByRadius(0.05, 0.02, 0, 0.02);
                fixture.Doc.ClearSelection2(true);
                // The line is selected first and the circle appended, so the tangent relation
                // joins exactly these two.
                line.Select4(false, null);
                circle.Select4(true, null);
                fixture.Doc.SketchAddConstraints("sgTANGENT");
                // The selection is cleared again, so the horizontal relation applies to the line
                // alone and does not involve the circle.
                fixture.Doc.ClearSelection2(true);
                line.Select4(false, null);
                fixture.Doc.SketchAddConstraints("sgHORIZONTAL");
                fixture.Doc.ClearSelection2(true);
                Assert.That(
                    SwFrom.SketchRelations(fixture.ActiveSketch)
                        .Any(r => r.GetRelationType() == (int)swSketchRelationType_e.swSketchREL_TANGENT),
                    Is.True, "SOLIDWORKS should tie the circle to the line");

                using (Py.GIL()) {
                    dynamic designSketchObj = null;
                    // Every Circle construction is made to fail during the read, so the only
                    // circle in this sketch is skipped.
                    DesignStubs.WithFailingConstructor("Circle", () => {
                        designSketchObj = SwFrom.Read(fixture.ActiveSketch,
                            fixture, new EntityCache());
                    }, returnsNonEntity: false);

                    Assert.That(designSketchObj, Is.Not.Null, "The sketch should read");
                    Assert.That(GetCurveTypes(designSketchObj), Is.EqualTo(new[] { "Line" }),
                        "Only the circle whose converter raised should be skipped");
                    // The tangent count must be zero because one side of it was never converted,
                    // while the horizontal relation, which touches only the line, must still be
                    // read.
                    Assert.That(CountConstraintsByType(designSketchObj, "TangentConstraint"), Is.EqualTo(0),
                        "The skipped circle's tangent relation should be dropped");
                    Assert.That(CountConstraintsByType(designSketchObj, "HorizontalConstraint"), Is.GreaterThanOrEqualTo(1),
                        "The line's own horizontal relation should survive");
                }
            }
        }
    }
}
