/*
 * Reads the active sketch and adds the first action's entity to a cache, both while the Python GIL
 * is held, then runs the geometry calculator on the read data inside one sketch transaction.
 */
using NUnit.Framework;
using Fennetec.Addin.SW.Shadow;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Collections.Generic;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    using Conversion = Fennetec.Addin.SW.Conversion;

    [TestFixture]
    [Category("Integration")]
    public partial class CalculatorTests
    {
        private readonly ISldWorks _swApp;

        public CalculatorTests(ISldWorks swApp)
        {
            _swApp = swApp;
        }


        private static List<GeometryGroup> SolveDiff(SketchFixture fixture, dynamic actionGroup,
                                                 Conversion.EntityCache cache, bool forwardApplyCache = false)
        {
            // The using declaration keeps the transaction open until the method returns, so the
            // calculation also runs inside it.
            using var transaction = new Core.Sketch.Transaction((Conversion.SketchContext)fixture);
            transaction.Start();

            dynamic rawData;
            using (global::Python.Runtime.Py.GIL())
            {
                // The read gets its own new cache, so whatever it records stays out of the
                // caller's cache.
                rawData = Conversion.SwFrom.Read(fixture.ActiveSketch, (Conversion.SketchContext)fixture, new Conversion.EntityCache());

                Conversion.SwTo.Add(actionGroup.actions[0].entity, (Conversion.SketchContext)fixture, cache);
            }

            // The caller's cache reaches the calculator only when forwardApplyCache is true;
            // otherwise it gets null.
            return Calculator.CalculateGeometry(actionGroup, (Conversion.SketchContext)fixture, rawData,
                                                forwardApplyCache ? cache : null);
        }

    }
}
