/*
 * Drives a live CAD session through its COM interop API under NUnit. One test checks the
 * application handle, and one creates a part document and then closes it. Three tests build lines
 * and points inside a SketchFixture and read back its sketch points, segments and persistent IDs.
 * Every test uses the ISldWorks handle given to the constructor, and no other state carries
 * between tests. The sketch tests check point identity in two ways: by COM object reference, and
 * by comparing persistent reference bytes through the document extension.
 */
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration.Sketch
{
    [TestFixture]
    [Category("Integration")]
    public class BasicSketchTests
    {
        /// <summary>
        /// Application handle used by every test; it is set once in the constructor and is readonly
        /// afterwards.
        /// </summary>
        private readonly ISldWorks _swApp;

        public BasicSketchTests(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        [Test]
        public void SolidWorksConnection_IsValid()
        {
            Assert.That(_swApp, Is.Not.Null, "SolidWorks application should not be null");
            // RevisionNumber is a live COM call, so a non-null result shows that the handle
            // answers calls, not only that a reference was stored.
            Assert.That(_swApp.RevisionNumber(), Is.Not.Null, "Should be able to get version");
        }

        [Test]
        public void CreatePart_Succeeds()
        {
            // The default part template preference is read as a string and passed unchanged as the
            // template path for the new document.
            var templatePath = _swApp.GetUserPreferenceStringValue(
                (int)swUserPreferenceStringValue_e.swDefaultTemplatePart);

            // The as cast yields null instead of throwing when the result is not an IModelDoc2,
            // and the assertion below reports that case.
            IModelDoc2 doc = _swApp.NewDocument(templatePath, (int)swDwgPaperSizes_e.swDwgPaperAsize, 0, 0) as IModelDoc2;
            Assert.That(doc, Is.Not.Null, "Should create new part document");

            try
            {
                var activeDoc = (IModelDoc2)_swApp.ActiveDoc;
                Assert.That(activeDoc, Is.Not.Null, "Active document should exist");
                // Titles are compared because the active document is fetched again from the
                // application, not taken from the NewDocument result.
                Assert.That(activeDoc.GetTitle(), Is.EqualTo(doc.GetTitle()),
                    "Active document should be the created document");
                // The enum member is cast to int because IModelDoc2.GetType returns the document
                // type as an integer.
                Assert.That(activeDoc.GetType(), Is.EqualTo((int)swDocumentTypes_e.swDocPART),
                    "Document should be a part");
            }
            finally
            {
                // Closing by title in finally removes the new document even when an assertion
                // above fails, so later tests do not start with it still open.
                _swApp.CloseDoc(doc.GetTitle());
            }
        }

        [Test]
        public void ConnectedLines_ShareEndpoint()
        {
            // The fixture supplies the document, sketch manager and active sketch, and the using
            // block disposes it even when an assertion throws.
            using (var fixture = new SketchFixture(_swApp))
            {
                var skMgr = fixture.SketchMgr;

                // Create line 1: (0,0) to (0.05,0)
                var seg1 = skMgr.CreateLine(0, 0, 0, 0.05, 0, 0);
                // Create line 2: (0.05,0) to (0.1,0) - shares endpoint with line 1
                var seg2 = skMgr.CreateLine(0.05, 0, 0, 0.1, 0, 0);

                // Line 1 end should be same SketchPoint as line 2 start
                var line1 = seg1 as SketchLine;
                var line2 = seg2 as SketchLine;
                var l1End = line1.GetEndPoint2() as SketchPoint;  // (0.05,0,0)
                var l2Start = line2.GetStartPoint2() as SketchPoint;  // (0.05,0,0) -- the shared endpoint

                // Verify SolidWorks merged them into one point
                bool sameRef = ReferenceEquals(l1End, l2Start);

                // Verify persistent IDs match
                var ext = fixture.Doc.Extension;
                // GetPersistReference3 returns an object that is cast to a byte array, and
                // IsSamePersistentID returns an int that is treated as true when nonzero.
                var l1Id = ext.GetPersistReference3(l1End) as byte[];
                var l2Id = ext.GetPersistReference3(l2Start) as byte[];
                bool sameId = ext.IsSamePersistentID(l1Id, l2Id) != 0;

                var points = fixture.ActiveSketch.GetSketchPoints2() as object[];
                // A null point array counts as zero points, through the null-conditional and
                // coalescing operators.
                int pointCount = points?.Length ?? 0;

                string msg = $"sameRef={sameRef}, sameId={sameId}, pointCount={pointCount}";
                // The three values are logged before any assertion runs, so a failing run still
                // records all of them.
                Log.Info($"ConnectedLines test: {msg}");

                Assert.That(sameRef, Is.True, "Connected line endpoints should be the same COM object");
                Assert.That(sameId, Is.True, "Connected line endpoints should share the same persistent ID");
                // Three points come from (0,0), the shared (0.05,0) and (0.1,0); separate
                // endpoints at 0.05 would give four instead.
                Assert.That(pointCount, Is.EqualTo(3),
                    "Two connected lines should have 3 points (start, shared, end)");
            }
        }

        /// <summary>
        /// Tests whether CreateLine merges its endpoints with pre-existing standalone points
        /// at the same location, or creates duplicate points.
        /// Also documents exact point count behavior.
        /// </summary>
        [Test]
        public void CreatePointsThenLine_PointMergeBehavior()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Cast to the concrete Sketch type; every point count in the steps below is read
                // from this one reference.
                var sketch = fixture.ActiveSketch as SolidWorks.Interop.sldworks.Sketch;

                // Step 1: Verify empty sketch has 0 points
                int emptyPoints = (sketch.GetSketchPoints2() as object[])?.Length ?? 0;
                Log.Info($"Empty sketch points: {emptyPoints}");
                // A zero baseline makes the later counts absolute, since any leftover point would
                // shift both expected totals.
                Assert.That(emptyPoints, Is.EqualTo(0), "Empty sketch should have 0 points");

                // Step 2: Create 2 standalone points at line endpoints
                var p1 = fixture.SketchMgr.CreatePoint(0.05, 0, 0);
                // These coordinates match the line endpoints used in step 3, so any merge would
                // happen at exactly these two spots.
                var p2 = fixture.SketchMgr.CreatePoint(0.1, 0, 0);
                Assert.That(p1, Is.Not.Null, "Should create point 1");
                Assert.That(p2, Is.Not.Null, "Should create point 2");

                int afterPoints = (sketch.GetSketchPoints2() as object[])?.Length ?? 0;
                Log.Info($"After 2 CreatePoint calls: {afterPoints} points");
                Assert.That(afterPoints, Is.EqualTo(2), "Should have 2 standalone points");

                // Step 3: Create a line whose endpoints overlap the existing points
                var seg = fixture.SketchMgr.CreateLine(0.05, 0, 0, 0.1, 0, 0);
                Assert.That(seg, Is.Not.Null, "Should create line");

                int afterLine = (sketch.GetSketchPoints2() as object[])?.Length ?? 0;
                Log.Info($"After CreateLine at same coords: {afterLine} points");
                // Documents: Line's endpoints are NOT merged with pre-existing points.
                // Line creates its own 2 endpoints, so total becomes 2 (original) + 2 (line start/end) = 4.
                Assert.That(afterLine, Is.EqualTo(4),
                    "Line creates its own endpoints, does not merge with standalone points");

                // Step 4: Check if line's endpoints share persistent IDs with pre-existing points
                var line = seg as SketchLine;
                var lineStart = line.GetStartPoint2() as SketchPoint;
                var lineEnd = line.GetEndPoint2() as SketchPoint;

                var ext = fixture.Doc.Extension;
                var p1Id = ext.GetPersistReference3(p1) as byte[];
                var startId = ext.GetPersistReference3(lineStart) as byte[];
                // Comparing p1 with the line start, and p2 with the line end below, tests
                // persistent identity separately from position, which the coordinate checks cover.
                bool startMerged = ext.IsSamePersistentID(p1Id, startId) != 0;

                var p2Id = ext.GetPersistReference3(p2) as byte[];
                var endId = ext.GetPersistReference3(lineEnd) as byte[];
                bool endMerged = ext.IsSamePersistentID(p2Id, endId) != 0;

                // Verify lines and p1/p2 start/end coordinates are identical
                Assert.That(lineStart.X, Is.EqualTo(p1.X).Within(1e-10), "Line start and p1 should have identical X coordinate");
                Assert.That(lineStart.Y, Is.EqualTo(p1.Y).Within(1e-10), "Line start and p1 should have identical Y coordinate");
                Assert.That(lineStart.Z, Is.EqualTo(p1.Z).Within(1e-10), "Line start and p1 should have identical Z coordinate");
                Assert.That(lineEnd.X, Is.EqualTo(p2.X).Within(1e-10), "Line end and p2 should have identical X coordinate");
                Assert.That(lineEnd.Y, Is.EqualTo(p2.Y).Within(1e-10), "Line end and p2 should have identical Y coordinate");
                Assert.That(lineEnd.Z, Is.EqualTo(p2.Z).Within(1e-10), "Line end and p2 should have identical Z coordinate");

                // Both merge flags and all three counts are logged before the final assertions, so
                // the observed behaviour is recorded even when those assertions fail.
                Log.Info($"startMerged={startMerged}, endMerged={endMerged}");
                Log.Info($"Point counts: empty={emptyPoints}, after points={afterPoints}, after line={afterLine}");

                // Assert that line does NOT merge with pre-existing standalone points
                Assert.That(startMerged, Is.False, "Line start should NOT merge with pre-existing standalone point");
                Assert.That(endMerged, Is.False, "Line end should NOT merge with pre-existing standalone point");
            }
        }

        [Test]
        public void CreateSketchWithLine_Succeeds()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // A fresh sketch is expected to return null here, not an empty array, so this
                // check depends on that return form.
                Assert.That(fixture.ActiveSketch.GetSketchSegments(), Is.Null);

                SolidWorks.Interop.sldworks.SketchSegment line = fixture.SketchMgr.CreateLine(
                    0, 0, 0, 0.1, 0, 0);
                Assert.That(line, Is.Not.Null, "Should create line");

                // After one CreateLine call, the same method returns an object array that should
                // hold exactly that one segment.
                var segments = fixture.ActiveSketch.GetSketchSegments() as object[];
                Assert.That(segments, Is.Not.Null.And.Not.Empty, "Sketch should have segments");
                Assert.That(segments.Length, Is.EqualTo(1), "Sketch should have one segment");

                Assert.That(fixture.ActiveSketch, Is.Not.Null, "Should have active sketch");
            }
        }
    }
}
