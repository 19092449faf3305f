/*
 * Counts cache hits and misses per HTTP status code in a concurrent dictionary and hands out
 * snapshots tagged with the cache type name given to the constructor. The first report for a code
 * adds a new StatsValue with that counter set to 1, and later reports increment the stored one.
 * For example, two hits for 200 and then one miss for 200 leave a single entry with CacheHit 2 and
 * CacheMiss 1.
 */
using System.Collections.Concurrent;
using System.Net;

namespace Microsoft.Extensions.Caching.Abstractions
{
    public class StatsProvider : IStatsProvider
    {
        private readonly string cacheType;
        private readonly ConcurrentDictionary<HttpStatusCode, StatsValue> values;

        public StatsProvider(string cacheType)
        {
            this.cacheType = cacheType;
            values=new ConcurrentDictionary<HttpStatusCode, StatsValue>();
        }
        public void ReportCacheHit(HttpStatusCode statusCode)
        {
            values.AddOrUpdate(statusCode, 
                code => new StatsValue()
                {
                    CacheHit = 1
                }, (code, existing) =>
                {
                    existing.CacheHit++;
                    return existing;
                });
        }

        public void ReportCacheMiss(HttpStatusCode statusCode)
        {
            values.AddOrUpdate(statusCode, 
                code => new StatsValue()
                {
                    CacheMiss = 1
                }, 
                (code, existing) =>
                {
                    existing.CacheMiss++;
                    return existing;
                });
        }

        public StatsResult GetStatistics()
        {
            // The dictionary is copied, so codes reported later don't appear in a returned result.
            // The StatsValue objects themselves are shared, though, so counts read from an older
            // snapshot keep changing as new reports arrive.
            return new StatsResult(cacheType)
            {
                PerStatusCode = new System.Collections.Generic.Dictionary<HttpStatusCode, StatsValue>(values)
            };
        }
    }
}
