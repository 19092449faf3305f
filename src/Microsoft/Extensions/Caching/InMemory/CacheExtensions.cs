using System;

namespace Microsoft.Extensions.Caching.InMemory
{
    /// <summary>
    /// Typed reads and writes over IMemoryCache.
    /// </summary>
    public static class CacheExtensions
    {
        public static bool TryGetValue<TItem>(this IMemoryCache cache, object key, out TItem value)
        {
            // A stored value of another type, or a stored null, reads as not found and yields
            // default(TItem).
            if (cache.TryGetValue(key, out object result) && result is TItem item)
            {
                value = item;
                return true;
            }
            value = default(TItem);
            return false;
        }

        /// <summary>
        /// The entry is stored when the using block disposes it, so the expiration and value must
        /// be set inside the block. A relative expiration of zero or less throws from the setter.
        /// </summary>
        public static TItem Set<TItem>(this IMemoryCache cache, object key, TItem value, TimeSpan absoluteExpirationRelativeToNow)
        {
            using (var entry = cache.CreateEntry(key))
            {
                entry.AbsoluteExpirationRelativeToNow = absoluteExpirationRelativeToNow;
                entry.Value = value;
            }
            return value;
        }
    }
}
