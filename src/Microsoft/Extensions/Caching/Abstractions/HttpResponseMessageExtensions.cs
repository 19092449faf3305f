using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Extensions.Caching.Abstractions
{
    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// Construct a cachable entry from HttpResponseMessage type
        /// </summary>
        /// <param name="response">The HTTP response from which to construct cache entry</param>
        /// <returns></returns>
        public static async Task<CacheData> ToCacheEntry(this HttpResponseMessage response)
        {
            // The whole body is read into memory here. The copy built below has no content;
            // PrepareCachedEntry attaches these bytes to each response it builds from it.
            var bytedData = await response.Content.ReadAsByteArrayAsync();

            var cachableResponse = new HttpResponseMessage
            {
                ReasonPhrase = response.ReasonPhrase, StatusCode = response.StatusCode, Version = response.Version
            };

            // Headers with a null or empty value list are dropped, so they are neither stored nor
            // restored.
            var headers = response.Headers.Where(h => h.Value != null && h.Value.Any()).ToDictionary(h => h.Key, h => h.Value);
            var contentHeaders = response.Content.Headers.Where(h => h.Value != null && h.Value.Any()).ToDictionary(h => h.Key, h => h.Value);

            // construct cachable response object
            var cachableObj = new CacheData(bytedData, cachableResponse, headers, contentHeaders);

            return cachableObj;
        }

        /// <summary>
        /// Prepare the HTTP response from cache entry and the HTTP request. The prepared output should be suitable for returning to the invoker
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cachedData"></param>
        /// <returns></returns>
        public static HttpResponseMessage PrepareCachedEntry(this HttpRequestMessage request, CacheData cachedData)
        {
            // A new response is built from the stored one on each call, so the stored headers are
            // added once and concurrent requests do not share one response.
            var cachableResponse = new HttpResponseMessage
            {
                ReasonPhrase = cachedData.CachableResponse.ReasonPhrase, StatusCode = cachedData.CachableResponse.StatusCode, Version = cachedData.CachableResponse.Version
            };

            if (cachedData.Headers != null)
            {
                foreach (var header in cachedData.Headers)
                {
                    // TryAddWithoutValidation skips format checks on the stored values and returns
                    // false instead of throwing when a header is refused.
                    cachableResponse.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            // Content has to be set before content headers can be added to it.
            cachableResponse.Content = new ByteArrayContent(cachedData.Data);

            if (cachedData.ContentHeaders != null)
            {
                foreach (var header in cachedData.ContentHeaders)
                {
                    cachableResponse.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            // The response is linked to the request being served now.
            cachableResponse.RequestMessage = request;

            return cachableResponse;
        }
    }
}
