/*
 * Pairs an eviction callback with the state object that is handed to it.
 */
namespace Microsoft.Extensions.Caching.Abstractions
{
    public class PostEvictionCallbackRegistration
    {
        public PostEvictionDelegate EvictionCallback { get; set; }
        public object State { get; set; }
    }
}
