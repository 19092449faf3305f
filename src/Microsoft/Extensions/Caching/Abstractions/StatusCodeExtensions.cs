/*
 * Picks a cache lifetime for a status code: an exact mapping wins, then the mapping for its
 * hundred-class, and otherwise one day.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Extensions.Caching.Abstractions
{
    public static class StatusCodeExtensions
    {
        public static TimeSpan GetAbsoluteExpirationRelativeToNow(this HttpStatusCode statusCode, IDictionary<HttpStatusCode, TimeSpan> mapping)
        {
            var code = (int) statusCode;

            if (mapping.TryGetValue(statusCode,out var timespan))
                return timespan;

            // Rounds the code down to its hundred, e.g. 404 becomes 400, so a 400 entry covers
            // every 4xx code that has no entry of its own.
            if (mapping.TryGetValue((HttpStatusCode)(Math.Floor(code / 100.0)*100), out timespan))
                return timespan;

            return TimeSpan.FromDays(1);
        }
    }
}
