// Stand-in for CefSharp (core assembly), namespace CefSharp.DevTools: the DevTools protocol
// client the program sends methods through. With no browser engine, every method answers that it
// did not run (Success false).
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp.DevTools
{
    public class DevToolsClient
    {
        public Task<DevToolsMethodResponse> ExecuteDevToolsMethodAsync(string method, IDictionary<string, object> parameters = null)
        {
            return Task.FromResult(new DevToolsMethodResponse { Success = false });
        }
    }

    public class DevToolsMethodResponse
    {
        public bool Success { get; set; }

        public string ResponseAsJsonString { get; set; }
    }
}
