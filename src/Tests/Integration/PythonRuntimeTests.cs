/*
 * Holds the Python GIL, checks that the interpreter reports a version, imports design.design and
 * builds a Point with keyword arguments x, y and z. The coordinates are read back as doubles and
 * compared with 1.0, 2.0 and 0.0 to within 0.001.
 */
using NUnit.Framework;
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration
{
    [TestFixture, Category("Integration")]
    public class PythonRuntimeTests
    {
        [Test]
        public void PythonRuntime_ImportDesignModule_CanCreatePoint()
        {
            // Every Python object is created and read only while the GIL is held.
            using (Py.GIL())
            {
                dynamic sys = Py.Import("sys");
                Assert.That(sys.version, Is.Not.Null, "Python version should be available");

                dynamic design = Py.Import("design.design");
                Assert.That(design, Is.Not.Null, "design.design module should import");

                dynamic point = design.Point(x: 1.0, y: 2.0, z: 0.0);
                double x = point.x;
                double y = point.y;
                double z = point.z;

                Assert.That(x, Is.EqualTo(1.0).Within(0.001), "Point x should be 1.0");
                Assert.That(y, Is.EqualTo(2.0).Within(0.001), "Point y should be 2.0");
                Assert.That(z, Is.EqualTo(0.0).Within(0.001), "Point z should be 0.0");
            }
        }
    }
}
