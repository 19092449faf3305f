/*
 * Checks that a cache entry made by ToCacheEntry from a response with an ETag can be turned back
 * into a message twice through PrepareCachedEntry.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Abstractions;
using Xunit;

namespace OBLAREX.Tests
{
    public class HttpResponseCacheTests
    {
        [Fact]
        public async Task CachedEntry_ServedTwiceKeepsEachHeaderOnce()
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") };
            response.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"v1\"");
            var cached = await response.ToCacheEntry();

            var first = new HttpRequestMessage(HttpMethod.Get, "http://localhost/a").PrepareCachedEntry(cached);
            var second = new HttpRequestMessage(HttpMethod.Get, "http://localhost/a").PrepareCachedEntry(cached);

            // If a replay added the entry's headers onto ones left by the first replay, this would
            // see two ETag values.
            Assert.Single(second.Headers.GetValues("ETag"));
            // Each call must give its own message, not the same object.
            Assert.NotSame(first, second);
        }
    }
}
