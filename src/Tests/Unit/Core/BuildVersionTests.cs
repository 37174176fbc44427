/*
 * Checks BuildVersion.Resolver, which takes a delegate that reads the version marker and exposes
 * the result through Value. The tests supply a padded string, null, whitespace and a throwing
 * reader, and expect either the trimmed marker or the fallback "dev". They also count delegate
 * calls to show that the marker is read once and cached. The last test only checks that
 * BuildVersion.Current is non-empty and the same on two reads.
 */
using System;
using System.IO;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Unit.Core
{
    [TestFixture]
    public class BuildVersionTests
    {
        [Test]
        public void Resolver_ReturnsTrimmedMarker_WhenPresentAndNonEmpty()
        {
            // Injected reader instead of the embedded resource: the real resource belongs
            // to the addin DLL, not the test assembly. The test asserts the Resolver's
            // caching, whitespace-trim, and default logic.
            var resolver = new BuildVersion.Resolver(() => "  1.2.3-Windows-X64  ");
            Assert.That(resolver.Value, Is.EqualTo("1.2.3-Windows-X64"));
        }

        [Test]
        public void Resolver_FallsBackToDev_WhenMarkerMissing()
        {
            var resolver = new BuildVersion.Resolver(() => null);
            Assert.That(resolver.Value, Is.EqualTo("dev"));
        }

        [Test]
        public void Resolver_FallsBackToDev_WhenMarkerEmptyOrWhitespace()
        {
            // A whitespace-only marker counts as missing and does not produce an empty version.
            var resolver = new BuildVersion.Resolver(() => "   ");
            Assert.That(resolver.Value, Is.EqualTo("dev"));
        }

        [Test]
        public void Resolver_FallsBackToDev_WhenReadThrows()
        {
            var resolver = new BuildVersion.Resolver(
                () => throw new IOException("boom"));
            Assert.That(resolver.Value, Is.EqualTo("dev"));
        }

        [Test]
        public void Resolver_ReadsMarkerOnce_AcrossRepeatedAccess()
        {
            int reads = 0;
            // reads counts calls into the delegate; two reads of Value must leave it at 1.
            var resolver = new BuildVersion.Resolver(() => { reads++; return "1.2.3-Windows-X64"; });
            string first = resolver.Value;
            string second = resolver.Value;
            Assert.That(reads, Is.EqualTo(1), "marker should be read exactly once (Lazy caching)");
            Assert.That(second, Is.EqualTo(first), "repeated access returns the cached value");
        }

        [Test]
        public void Current_IsStableNonEmptyValue()
        {
            Assert.That(BuildVersion.Current, Is.Not.Null.And.Not.Empty);
            Assert.That(BuildVersion.Current, Is.EqualTo(BuildVersion.Current));
        }
    }
}
