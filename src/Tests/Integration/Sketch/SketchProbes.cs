/*
 * Builds sample SOLIDWORKS sketches and returns each one in a SketchFixture, so tools that check
 * constraint state can be run on them. The face is built as an external design model and then
 * converted by SwTo. The bracket is left to BracketSketch. The triangle and the single line are
 * drawn directly with the sketch manager, and their relations are added from the current
 * selection.
 */
using Fennetec.Addin.SW.Conversion;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Tests.Integration.Benchmark;

namespace Fennetec.Addin.SW.Tests.Integration.Sketch
{
    public class SketchProbes
    {
        private readonly ISldWorks _swApp;
        public SketchProbes(ISldWorks swApp) { _swApp = swApp; }

        [SketchProbe("face", "A smiley built through the design→SW pipeline (SwTo); under-defined")]
        public SketchFixture HappyFace()
        {
            var fx = new SketchFixture(_swApp);

            dynamic design;
            // The design objects are built inside the module scope, and only the finished sketch
            // reference is kept after the module is disposed.
            using (var dm = DesignModule.Acquire())
            {
                dynamic mod = dm.Module;
                dynamic sketch = mod.Sketch();

                dynamic fc = mod.Point(id: "fc", x: 0, y: 0, z: 0);
                sketch.add(fc);
                sketch.add(mod.Circle(id: "face", center: fc, radius: 50));

                dynamic el = mod.Point(id: "el", x: -18, y: 18, z: 0);
                sketch.add(el);
                sketch.add(mod.Circle(id: "eyeL", center: el, radius: 6));

                dynamic er = mod.Point(id: "er", x: 18, y: 18, z: 0);
                sketch.add(er);
                sketch.add(mod.Circle(id: "eyeR", center: er, radius: 6));

                dynamic mc = mod.Point(id: "mc", x: 0, y: 20, z: 0);
                sketch.add(mc);
                dynamic ml = mod.Point(id: "ml", x: -24, y: 2, z: 0);
                sketch.add(ml);
                dynamic mr = mod.Point(id: "mr", x: 24, y: 2, z: 0);
                sketch.add(mr);
                // The start and end points lie on the radius: the distance from (0,20) to (-24,2)
                // is sqrt(24² + 18²) = 30.
                sketch.add(mod.Arc(id: "smile", center: mc, start: ml, end: mr, radius: 30));

                design = sketch;
            }

            // Converts the design sketch into the fixture's SOLIDWORKS sketch, using a new cache
            // for this single conversion.
            SwTo.Add(design, fx, new EntityCache());

            return fx;
        }

        [SketchProbe("bracket", "The bent bracket the pass benchmarks time; partly defined")]
        public SketchFixture Bracket() => BracketSketch.Build(_swApp);

        [SketchProbe("triangle", "A right angle triangle that is over constrained")]
        public SketchFixture Triangle()
        {
            var fx = new SketchFixture(_swApp);    
            var doc = fx.Doc;
            var sk = (ISketch)fx.ActiveSketch;

            doc.ClearSelection2(true);

            // Coordinates are in metres. Starting at (1,1), the first leg runs 0.1 along x and the
            // second 0.1 along y, then the hypotenuse returns to the start.
            var bottom = (SketchLine)fx.SketchMgr.CreateLine(1.000000, 1.000000, 0, 1.100000, 1.000000, 0);
            var side = (SketchLine)fx.SketchMgr.CreateLine(1.100000, 1.000000, 0, 1.100000, 1.100000, 0);
            var hypotenuse = (SketchLine)fx.SketchMgr.CreateLine(1.100000, 1.100000, 0, 1.000000, 1.000000, 0);

            // Relations act on the current selection, so it is cleared first. Select4 with false
            // starts a new selection, and with true adds to it.
            doc.ClearSelection2(true);


            ((SketchPoint)bottom.GetEndPoint2()).Select4(false, null);
            ((SketchPoint)side.GetStartPoint2()).Select4(true, null);
            // Each corner joins the end of one line to the start of the next, which closes the
            // loop.
            doc.SketchAddConstraints("sgCOINCIDENT");
            doc.ClearSelection2(true);


            ((SketchPoint)side.GetEndPoint2()).Select4(false, null);
            ((SketchPoint)hypotenuse.GetStartPoint2()).Select4(true, null);


            doc.SketchAddConstraints("sgCOINCIDENT");
            doc.ClearSelection2(true);

            ((SketchPoint)hypotenuse.GetEndPoint2()).Select4(false, null);
            ((SketchPoint)bottom.GetStartPoint2()).Select4(true, null);
            doc.SketchAddConstraints("sgCOINCIDENT");
            doc.ClearSelection2(true);

            ((SketchSegment)side).Select4(false, null);
            // Dimensions the vertical leg and then the horizontal one; the coordinates only place
            // the dimension text.
            doc.AddDimension2(0.120000, 0.050000, 0);
            doc.ClearSelection2(true);

            ((SketchSegment)bottom).Select4(false, null);
            doc.AddDimension2(0.050000, -0.020000, 0);
            
            // The status is logged before and after the parallel relation so that the two states
            // can be compared.
            Log.Info($"[Sketch Status] {sk.GetConstrainedStatus()}");

            doc.ClearSelection2(true);
            ((SketchSegment)bottom).Select4(false, null);
            ((SketchSegment)hypotenuse).Select4(true, null);
            doc.SketchAddConstraints("sgPARALLEL");
            Log.Info($"[Sketch Status] {sk.GetConstrainedStatus()}");
            return fx;
        }


        [SketchProbe("over_defined", "One line forced both horizontal and vertical; over-defined")]
        public SketchFixture OverDefined()
        {
            var fx = new SketchFixture(_swApp);
            var line = fx.SketchMgr.CreateLine(0.05,0.05,0,0.15,0.108,0);
            fx.Doc.ClearSelection2(true);
            line.Select4(false, null);
            // The line is slanted, so applying horizontal and then vertical to the same segment
            // cannot both be satisfied. The line has to be selected again because the selection
            // was cleared in between.
            fx.Doc.SketchAddConstraints("sgHORIZONTAL");
            fx.Doc.ClearSelection2(true);
            line.Select4(false, null);
            fx.Doc.SketchAddConstraints("sgVERTICAL");

            // Leaves no selection behind for whatever uses the fixture next.
            fx.Doc.ClearSelection2(true);
            return fx;
        }
    }
}
