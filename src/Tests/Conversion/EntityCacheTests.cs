/*
 * Tests EntityCache, which keeps paired lookups between SolidWorks entity objects and string
 * design ids, plus an optional design object for each id. Each test builds a fresh cache and uses
 * plain new objects as entities; these equal only themselves, so a lookup succeeds only with the
 * exact instance that was registered. Misses in every direction are expected to return null rather
 * than throw.
 */
using System;
using NUnit.Framework;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Conversion
{
    /// <summary>
    /// Unit tests for EntityCache - the component that tracks the correspondence
    /// between SolidWorks entities and Design IDs.
    /// </summary>
    [TestFixture]
    public class EntityCacheTests
    {
        [Test]
        public void Register_AddsEntryToCache()
        {
            var cache = new EntityCache();
            var swEntity = new object();
            var id = "test_id";

            cache.Register(swEntity, id);

            // One Register must fill both directions: the entity side is seen through Contains,
            // the id side through ContainsId. Count counts pairs, so one call gives 1.
            Assert.IsTrue(cache.Contains(swEntity));
            Assert.IsTrue(cache.ContainsId(id));
            Assert.AreEqual(1, cache.Count);
        }

        [Test]
        public void Register_NullId_ThrowsAndLeavesNoEntry()
        {
            var cache = new EntityCache();
            var swEntity = new object();

            // A null id throws ArgumentNullException even when a design object is supplied.
            Assert.Throws<ArgumentNullException>(() => cache.Register(swEntity, null, new object()));

            // The throw must leave nothing half-registered: the entity is absent, no design object
            // is found and Count stays 0.
            Assert.IsFalse(cache.Contains(swEntity));
            Assert.IsNull(cache.GetDesignObject(swEntity));
            Assert.AreEqual(0, cache.Count);
        }

        [Test]
        public void Register_WithDesignObject_StoresBothMappings()
        {
            var cache = new EntityCache();
            var swEntity = new object();
            var id = "test_id";
            var designObj = new object();

            cache.Register(swEntity, id, designObj);

            // The design object is stored by reference and read back through the id.
            Assert.AreSame(designObj, cache.GetDesignObject(id));
        }

        [Test]
        public void GetDesignId_ReturnsCorrectId()
        {
            var cache = new EntityCache();
            var swEntity = new object();
            var id = "test_id";

            cache.Register(swEntity, id);
            var retrievedId = cache.GetDesignId(swEntity);

            Assert.AreEqual(id, retrievedId);
        }

        [Test]
        public void GetDesignId_ReturnsNullForUnknownEntity()
        {
            var cache = new EntityCache();
            var unknownEntity = new object();

            var id = cache.GetDesignId(unknownEntity);

            // An unknown entity yields null, not an exception.
            Assert.IsNull(id);
        }

        [Test]
        public void GetSwEntity_ReturnsCorrectEntity()
        {
            var cache = new EntityCache();
            var swEntity = new object();
            var id = "test_id";

            cache.Register(swEntity, id);
            var retrievedEntity = cache.GetSwEntity(id);

            Assert.AreSame(swEntity, retrievedEntity);
        }

        [Test]
        public void GetSwEntity_ReturnsNullForUnknownId()
        {
            var cache = new EntityCache();

            var entity = cache.GetSwEntity("unknown_id");

            // The id-to-entity direction also answers null for an id that was never registered.
            Assert.IsNull(entity);
        }

        [Test]
        public void GetDesignObject_ReturnsNullForUnknownId()
        {
            var cache = new EntityCache();

            var designObj = cache.GetDesignObject("unknown_id");

            Assert.IsNull(designObj);
        }

        [Test]
        public void Clear_RemovesAllEntries()
        {
            var cache = new EntityCache();
            var swEntity = new object();

            cache.Register(swEntity, "test_id", new object());
            cache.Clear();

            // Clear must empty the entity side and the id side, including the design object
            // registered alongside them.
            Assert.AreEqual(0, cache.Count);
            Assert.IsFalse(cache.Contains(swEntity));
            Assert.IsFalse(cache.ContainsId("test_id"));
        }

        [Test]
        public void MultipleEntries_AreTrackedIndependently()
        {
            var cache = new EntityCache();
            var entity1 = new object();
            var entity2 = new object();

            cache.Register(entity1, "id1");
            cache.Register(entity2, "id2");

            // Two distinct entities with distinct ids give Count 2, and each resolves to its own
            // id.
            Assert.AreEqual(2, cache.Count);
            Assert.AreEqual("id1", cache.GetDesignId(entity1));
            Assert.AreEqual("id2", cache.GetDesignId(entity2));
        }
    }
}
