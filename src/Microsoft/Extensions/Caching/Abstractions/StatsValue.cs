/*
 * Counts hits and misses; the percent properties give fractions from 0 to 1 rather than values
 * times 100, e.g. 3 hits and 1 miss give 0.75.
 */
namespace Microsoft.Extensions.Caching.Abstractions
{
    public class StatsValue
    {
        public long CacheHit { get; set; }

        public long CacheMiss { get; set; }

        public long TotalRequests => CacheHit + CacheMiss;

        /// <summary>
        /// With zero requests this divides 0.0 by 0, which gives NaN and does not throw.
        /// </summary>
        public double CacheHitsPercent => CacheHit * 1.0 / TotalRequests;

        public double CacheMissPercent => CacheMiss * 1.0 / TotalRequests;
    }
}
