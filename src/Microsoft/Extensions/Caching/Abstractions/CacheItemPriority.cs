namespace Microsoft.Extensions.Caching.Abstractions
{
    /// <summary>
    /// Provides the priority for keeping a cache entry in the cache during a
    /// memory pressure triggered cleanup.
    /// </summary>
    public enum CacheItemPriority
    {
        /// <summary>
        /// Ordered from first to be removed under memory pressure up to NeverRemove. Low is zero
        /// and is the default.
        /// </summary>
        Low,
        Normal,
        High,
        NeverRemove
    }
}
