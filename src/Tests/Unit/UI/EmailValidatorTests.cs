/*
 * The e-mail dialog's check: a plain address with a dotted host passes; blanks, addresses with a
 * display name, hosts without a dot and text that is no address fail.
 */
using Fennetec.Addin.SW.UI;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Unit.UI
{
    [TestFixture]
    public class EmailValidatorTests
    {
        [Test]
        public void IsValid_AcceptsOnlyAPlainAddressWithADottedHost()
        {
            Assert.That(EmailValidator.IsValid("ann@example.com"), Is.True);
            Assert.That(EmailValidator.IsValid("  "), Is.False, "blank");
            Assert.That(EmailValidator.IsValid("Ann <ann@example.com>"), Is.False, "display name");
            Assert.That(EmailValidator.IsValid("ann@localhost"), Is.False, "host without a dot");
            Assert.That(EmailValidator.IsValid("not an address"), Is.False, "no address");
        }
    }
}
