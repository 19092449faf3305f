/*
 * Minimal disposable in-memory cache contract: look up a value by key, create an entry for a key,
 * remove one key, or clear everything.
 */
using System;
using Microsoft.Extensions.Caching.Abstractions;

namespace Microsoft.Extensions.Caching.InMemory
{
    public interface IMemoryCache : IDisposable
    {
        bool TryGetValue(object key, out object value);

        ICacheEntry CreateEntry(object key);

        void Remove(object key);

        void Clear();
    }
}
