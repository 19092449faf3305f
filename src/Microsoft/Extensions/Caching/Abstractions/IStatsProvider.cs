/*
 * Records cache hits and misses keyed by HTTP status code, and reports them through GetStatistics.
 */
using System.Net;

namespace Microsoft.Extensions.Caching.Abstractions
{
    public interface IStatsProvider
    {
        void ReportCacheHit(HttpStatusCode statusCode);

        void ReportCacheMiss(HttpStatusCode statusCode);

        StatsResult GetStatistics();
    }
}
