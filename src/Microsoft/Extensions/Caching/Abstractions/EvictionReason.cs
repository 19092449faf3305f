namespace Microsoft.Extensions.Caching.Abstractions
{
    /// <summary>
    /// Specifies why a cache entry was evicted.
    /// </summary>
    public enum EvictionReason
    {
        /// <summary>
        /// None is zero, so an unset reason reads as None.
        /// </summary>
        None,
        Removed,
        Replaced,
        Expired,
        TokenExpired,
        Capacity
    }
}
