/*
 * Callback signature receiving the evicted key, its value, the eviction reason and the registered
 * state.
 */
namespace Microsoft.Extensions.Caching.Abstractions
{
    public delegate void PostEvictionDelegate(
        object key,
        object value,
        EvictionReason reason,
        object state);
}
