/*
 * Stores per-request settings (a timeout override, a flag to skip proactive refresh, and a request
 * id) in the HttpRequestMessage.Properties bag under fixed string keys, so later code handling the
 * same request can read them back. Each getter checks the stored value's type and falls back to
 * null or false when the key is missing or holds another type.
 */
using System;
using System.Net.Http;
using Serilog;

namespace solbeto.Extensions
{
    public static class HttpRequestExtensions
    {
        private static string TimeoutPropertyKey = "RequestTimeout";
        private static string SkipProactiveRefreshKey = "SkipProactiveRefresh";
        private static string RequestIdKey = "RequestId";

        /// <summary>
        /// Sets a request-specific timeout override.
        /// </summary>
        public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Storing null is allowed and reads back as no override, because a boxed null does not
            // match the TimeSpan pattern in GetTimeout.
            request.Properties[TimeoutPropertyKey] = timeout;
        }

        /// <summary>
        /// Retrieves the request-specific timeout override if present.
        /// </summary>
        public static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // A non-null TimeSpan? is boxed as a plain TimeSpan, so this match succeeds for any
            // value set through SetTimeout.
            if (request.Properties.TryGetValue(TimeoutPropertyKey, out var value) && value is TimeSpan span)
            {
                return span;
            }

            return null;
        }

        /// <summary>
        /// Marks the request so the proactive API refresh logic is skipped.
        /// </summary>
        public static void SetSkipProactiveRefresh(this HttpRequestMessage request, bool skip)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            request.Properties[SkipProactiveRefreshKey] = skip;
        }

        public static void SetRequestId(this HttpRequestMessage request, string requestId)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            request.Properties[RequestIdKey] = requestId;
        }

        public static string GetRequestId(this HttpRequestMessage request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // A missing key, a stored null or a non-string value all give null.
            if (request.Properties.TryGetValue(RequestIdKey, out var value) && value is string id)
            {
                return id;
            }
            return null;
        }

        public static bool GetSkipProactiveRefresh(this HttpRequestMessage request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // An unset key or a non-bool value reads as false, so the flag is off by default.
            if (request.Properties.TryGetValue(SkipProactiveRefreshKey, out var value) && value is bool skip)
            {
                return skip;
            }

            return false;
        }
    }
}
