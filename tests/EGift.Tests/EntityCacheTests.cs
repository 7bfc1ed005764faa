/*
 * Checks that EntityCache keeps entries by order id in a JSON file. Lookups return the very
 * instance held in memory. A new cache on the same file reads back what was saved, and Delete
 * empties the file as well.
 */
using Common.Cache;
using Get.Front.Plugins.EGift.Models;
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EGift.Tests
{
    public class EntityCacheTests
    {
        [Fact]
        public void HandsBackTheStoredInstanceAndKeepsItInItsFile()
        {
            var file = $"cache-{Guid.NewGuid()}.json";
            var cache = new EntityCache<CertificateOfflineRequest>(file);
            var orderId = Guid.NewGuid();
            cache.AddOrUpdate(orderId, new CertificateOfflineRequest { PromoCode = "A-1", Amount = 500 });

            Assert.True(cache.TryGetById(orderId, out var stored));
            stored.Amount = 700;
            cache.TryGetById(orderId, out var again);
            Assert.Same(stored, again);

            var reopened = new EntityCache<CertificateOfflineRequest>(file);
            Assert.True(reopened.Contains(orderId));
            reopened.TryGetById(orderId, out var read);
            Assert.Equal("A-1", read.PromoCode);
            // Changing the returned instance did not reach the file: the reopened cache still
            // reads the 500 that AddOrUpdate saved.
            Assert.Equal(500, read.Amount);

            reopened.Delete(orderId);
            Assert.Empty(new EntityCache<CertificateOfflineRequest>(file).Keys);
        }
    }
}
