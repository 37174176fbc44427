/*
 * Checks that ToMm multiplies metres by 1000 and ToMeters divides millimetres by 1000. Every
 * comparison allows a tolerance of 1e-9, which absorbs floating-point rounding.
 */
using NUnit.Framework;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Conversion
{
    /// <summary>
    /// Unit tests for UnitConverter - conversion between SolidWorks internal meters and Design's millimetres.
    /// </summary>
    [TestFixture]
    public class UnitConverterTests
    {
        [Test]
        public void ToMm_ConvertsMetersToMillimeters()
        {
            // Worked values: 1 m gives 1000 mm, 0.1 m gives 100 mm and 0.001 m gives 1 mm.
            Assert.AreEqual(1000.0, UnitConverter.ToMm(1.0), 1e-9);
            Assert.AreEqual(100.0, UnitConverter.ToMm(0.1), 1e-9);
            Assert.AreEqual(1.0, UnitConverter.ToMm(0.001), 1e-9);
        }

        [Test]
        public void ToMeters_ConvertsMillimetersToMeters()
        {
            Assert.AreEqual(1.0, UnitConverter.ToMeters(1000.0), 1e-9);
            Assert.AreEqual(0.1, UnitConverter.ToMeters(100.0), 1e-9);
            Assert.AreEqual(0.001, UnitConverter.ToMeters(1.0), 1e-9);
        }

        [Test]
        public void RoundTrip_PreservesValue()
        {
            double originalMeters = 123.456;
            // 123.456 m becomes 123456 mm and returns to 123.456 m; any rounding error must stay
            // under 1e-9.
            double convertedBack = UnitConverter.ToMeters(UnitConverter.ToMm(originalMeters));

            Assert.AreEqual(originalMeters, convertedBack, 1e-9);
        }

        [Test]
        public void ToMm_HandlesZero()
        {
            Assert.AreEqual(0.0, UnitConverter.ToMm(0.0), 1e-9);
        }

        [Test]
        public void ToMm_HandlesNegativeValues()
        {
            // The sign is kept: -0.1 m gives -100 mm.
            Assert.AreEqual(-100.0, UnitConverter.ToMm(-0.1), 1e-9);
        }
    }
}
