/*
 * Tests SketchContextRegistry, a static cache that maps a (doc, sketch) pair to one shared
 * SketchContext. Register takes only the context, so the key comes from the context itself; Get
 * looks a key up without side effects, and GetOrRegister creates and stores a context on a miss.
 * Every test uses null for both doc and sketch, so all of them work on the same key. That is why
 * the registry is cleared before each test.
 */
using NUnit.Framework;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Conversion
{
    /// <summary>
    /// Unit tests for SketchContextRegistry - the (doc, sketch) -> SketchContext keyed cache.
    /// </summary>
    [TestFixture]
    public class SketchContextRegistryTests
    {
        [SetUp]
        public void ResetRegistry()
        {
            // The registry is static and outlives each test, so without this a context stored by
            // one test would satisfy another test's lookup and break the null-on-miss check.
            SketchContextRegistry.Clear();
        }

        [Test]
        public void Get_RegisteredKey_ReturnsSameInstance()
        {
            // The registry is a pure keyed cache: Get returns exactly the instance Register stored,
            // so a later lookup is the shared per-sketch identity, not a fresh or equal one.
            var context = new SketchContext(null, null, null);
            // The context's own null doc and sketch form the key that Get(null, null) matches.
            SketchContextRegistry.Register(context);

            Assert.AreSame(context, SketchContextRegistry.Get(null, null));
            Assert.AreSame(context, SketchContextRegistry.Get(null, null)); // stable across calls
        }

        [Test]
        public void GetOrRegister_SameKey_ReturnsExistingCanonicalContext()
        {
            // The handler-side lookup: the first resolution registers a canonical context, and a
            // later resolution of the same (doc, sketch) returns that same instance rather than
            // minting a second, separate context. With both ends sharing one identity the handler
            // can bump the exact instance the converter stamped ids into.
            SketchContext first = SketchContextRegistry.GetOrRegister(null, null, null);
            // The second call finds the context stored by the first and must not create a new one.
            SketchContext again = SketchContextRegistry.GetOrRegister(null, null, null);

            Assert.AreSame(first, again, "a registered (doc,sketch) resolves to the same context, not a new one");
            Assert.AreSame(first, SketchContextRegistry.Get(null, null), "GetOrRegister and Get agree on the canonical context");
        }

        [Test]
        public void Get_UnregisteredKey_ReturnsNullAndDoesNotRegister()
        {
            // The lazy-create case lives in GetOrRegister, not Get, so a lookup of an unknown key
            // returns null instead of registering or erroring.
            Assert.IsNull(SketchContextRegistry.Get(null, null), "lookup of an unregistered (doc,sketch) returns null");

            var context = new SketchContext(null, null, null);
            // Registering after the miss makes the same key resolve, which shows the miss stored
            // nothing in its place.
            SketchContextRegistry.Register(context);

            Assert.AreSame(context, SketchContextRegistry.Get(null, null));
        }
    }
}
