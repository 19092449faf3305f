using System.Collections.Generic;
using System.Net.Http;

namespace Microsoft.Extensions.Caching.Abstractions
{
    /// <summary>
    /// A cached HTTP response: the body bytes, the response without content, and the headers to put
    /// back on it.
    /// </summary>
    public class CacheData
    {
        public CacheData(byte[] data, HttpResponseMessage cachableResponse, Dictionary<string, IEnumerable<string>> headers, Dictionary<string, IEnumerable<string>> contentHeaders)
        {
            Data = data;
            CachableResponse = cachableResponse;
            Headers = headers;
            ContentHeaders = contentHeaders;
        }

        public byte[] Data { get; set; }
        public HttpResponseMessage CachableResponse { get; set; }
        public Dictionary<string, IEnumerable<string>> Headers { get; set; }
        public Dictionary<string, IEnumerable<string>> ContentHeaders { get; set; }
    }
}
