/*
 * Tests SketchContext's revision counter and cad_id. A new context starts at revision 0 with a
 * GUID cad_id, and each BumpRevision call adds one to the revision and replaces CadId with a new
 * GUID string.
 */
using System;
using NUnit.Framework;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Conversion
{
    /// <summary>
    /// Unit tests for SketchContext - the per-sketch (cad_id, revision) identity.
    /// </summary>
    [TestFixture]
    public class SketchContextTests
    {
        [Test]
        public void NewContext_StartsAtRevisionZeroWithCadId()
        {
            var context = new SketchContext(null, null, null);

            Assert.AreEqual(0, context.Revision);
            // TryParse checks only the GUID format, not any particular value.
            Assert.That(Guid.TryParse(context.CadId, out _), Is.True, "cad_id should be a parseable GUID");
        }

        [Test]
        public void BumpRevision_FirstCall_SetsRevisionOneAndRollsCadId()
        {
            var context = new SketchContext(null, null, null);
            string firstCadId = context.CadId;

            context.BumpRevision();

            Assert.AreEqual(1, context.Revision);
            // The new id is compared with the one read before the bump.
            Assert.AreNotEqual(firstCadId, context.CadId, "cad_id should roll to a new GUID on bump");
            Assert.That(Guid.TryParse(context.CadId, out _), Is.True);
        }

        [Test]
        public void BumpRevision_SecondCall_IncrementsAndRollsNewCadId()
        {
            var context = new SketchContext(null, null, null);
            context.BumpRevision();
            // The id is captured after the first bump, so the second bump is compared with its
            // immediate predecessor: revision goes 1 to 2 and the id changes again.
            string secondCadId = context.CadId;

            context.BumpRevision();

            Assert.AreEqual(2, context.Revision);
            Assert.AreNotEqual(secondCadId, context.CadId, "cad_id should roll to a new GUID on each bump");
        }
    }
}
