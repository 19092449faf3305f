/*
 * Snapshot of cache statistics holding the cache type name, the local time it was created in the
 * constructor, and per-status-code counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Extensions.Caching.Abstractions
{
    public class StatsResult
    {
        public StatsResult(string cacheType)
        {
            CacheType = cacheType;
            PerStatusCode=new Dictionary<HttpStatusCode, StatsValue>();
            StatsCreatedAt=DateTimeOffset.Now;
        }
        public string CacheType { get; }
        public DateTimeOffset StatsCreatedAt { get; }

        public Dictionary<HttpStatusCode, StatsValue> PerStatusCode { get; set; }

        /// <summary>
        /// Total is recomputed into a new object on each read. For example, 200 with 3 hits and 1
        /// miss plus 404 with 2 misses gives 3 hits and 3 misses. Setting PerStatusCode to null
        /// makes this read throw.
        /// </summary>
        public StatsValue Total => new StatsValue()
        {
            CacheHit = PerStatusCode.Sum(v=>v.Value.CacheHit),
            CacheMiss = PerStatusCode.Sum(v=>v.Value.CacheMiss)
        };
    }
}
