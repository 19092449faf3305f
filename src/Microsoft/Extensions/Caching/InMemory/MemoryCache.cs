using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Caching.Abstractions;
using Microsoft.Extensions.Caching.InMemory.Internal;

namespace Microsoft.Extensions.Caching.InMemory
{
    /// <summary>
    /// In-memory cache. An entry is stored when the ICacheEntry from CreateEntry is disposed. An entry
    /// expires at its absolute time, after its sliding period without access, or when one of its
    /// change tokens signals; expired entries are removed when read and on each scan. Every removal
    /// runs the entry's post-eviction callbacks with the reason.
    /// </summary>
    public class MemoryCache : IMemoryCache
    {
        /// <summary>
        /// Scans run only from cache calls, never on a timer, and at most once a minute.
        /// </summary>
        private static readonly TimeSpan ExpirationScanFrequency = TimeSpan.FromMinutes(1);

        private readonly ConcurrentDictionary<object, CacheEntry> _entries = new ConcurrentDictionary<object, CacheEntry>();
        private readonly ISystemClock _clock;
        /// <summary>
        /// Starts at construction, so the first scan comes at least a minute later.
        /// </summary>
        private DateTimeOffset _lastExpirationScan;
        private bool _disposed;

        public MemoryCache() : this(new SystemClock())
        {
        }

        public MemoryCache(ISystemClock clock)
        {
            // A null clock falls back to the system clock.
            _clock = clock ?? new SystemClock();
            _lastExpirationScan = _clock.UtcNow;
        }

        /// <summary>
        /// Includes expired entries that have not yet been removed.
        /// </summary>
        public int Count => _entries.Count;

        public ICacheEntry CreateEntry(object key)
        {
            CheckDisposed();
            if (key == null) throw new ArgumentNullException(nameof(key));
            // The entry is not in the cache until its Dispose runs.
            return new CacheEntry(key, this);
        }

        public bool TryGetValue(object key, out object value)
        {
            CheckDisposed();
            if (key == null) throw new ArgumentNullException(nameof(key));
            DateTimeOffset now = _clock.UtcNow;
            value = null;
            bool found = false;
            if (_entries.TryGetValue(key, out CacheEntry entry))
            {
                // An expired entry is removed here and the read reports not found. A hit moves
                // LastAccessed forward, which extends a sliding expiration.
                if (entry.CheckExpired(now))
                {
                    RemoveEntry(entry);
                }
                else
                {
                    entry.LastAccessed = now;
                    value = entry.Value;
                    found = true;
                }
            }
            StartScanForExpiredItems(now);
            return found;
        }

        /// <summary>
        /// A missing key does nothing except possibly trigger a scan.
        /// </summary>
        public void Remove(object key)
        {
            CheckDisposed();
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (_entries.TryRemove(key, out CacheEntry entry))
            {
                entry.SetExpired(EvictionReason.Removed);
                entry.InvokeEvictionCallbacks();
            }
            StartScanForExpiredItems(_clock.UtcNow);
        }

        public void Clear()
        {
            CheckDisposed();
            // Keys are copied first. TryRemove ensures an entry removed concurrently by another
            // path gets its callbacks from that path only.
            foreach (object key in _entries.Keys.ToList())
            {
                if (_entries.TryRemove(key, out CacheEntry entry))
                {
                    entry.SetExpired(EvictionReason.Removed);
                    entry.InvokeEvictionCallbacks();
                }
            }
        }

        /// <summary>
        /// Called when a CacheEntry is disposed: stores it, replacing any entry under the same key.
        /// </summary>
        internal void SetEntry(CacheEntry entry)
        {
            // After Dispose, disposing an entry stores nothing and runs no callbacks.
            if (_disposed) return;
            DateTimeOffset now = _clock.UtcNow;
            if (entry.AbsoluteExpirationRelativeToNow.HasValue)
            {
                // The earlier of the two deadlines wins. With now at 10:00 and a relative 30
                // minutes, an absolute 10:20 is kept; an absolute 11:00 becomes 10:30.
                DateTimeOffset relative = now + entry.AbsoluteExpirationRelativeToNow.Value;
                if (!entry.AbsoluteExpiration.HasValue || relative < entry.AbsoluteExpiration.Value)
                    entry.AbsoluteExpiration = relative;
            }
            entry.LastAccessed = now;

            _entries.TryGetValue(entry.Key, out CacheEntry prior);
            // The prior entry is marked Replaced before the new one is checked, so it counts as
            // replaced either way.
            prior?.SetExpired(EvictionReason.Replaced);

            // An entry already expired when stored is never stored. The prior entry is removed,
            // and its callbacks run, only if it is still the one under the key.
            if (entry.CheckExpired(now))
            {
                entry.InvokeEvictionCallbacks();
                if (prior != null && _entries.TryRemove(prior.Key, out CacheEntry removed) && ReferenceEquals(removed, prior))
                    prior.InvokeEvictionCallbacks();
            }
            else
            {
                // Tokens are attached after the store, so a token that fires removes an entry that
                // is already in the cache.
                _entries[entry.Key] = entry;
                entry.AttachTokens();
                prior?.InvokeEvictionCallbacks();
            }
            StartScanForExpiredItems(now);
        }

        internal void EntryExpired(CacheEntry entry)
        {
            RemoveEntry(entry);
            StartScanForExpiredItems(_clock.UtcNow);
        }

        private void RemoveEntry(CacheEntry entry)
        {
            // The pair overload removes only if the key still maps to this exact entry, so a newer
            // entry under the same key stays. Callbacks run only when a removal happened.
            if (((ICollection<KeyValuePair<object, CacheEntry>>)_entries).Remove(new KeyValuePair<object, CacheEntry>(entry.Key, entry)))
                entry.InvokeEvictionCallbacks();
        }

        private void StartScanForExpiredItems(DateTimeOffset now)
        {
            // With the last scan at 10:00, a call at 10:00:59 skips the scan and a call at
            // 10:01:00 runs it.
            if (now - _lastExpirationScan < ExpirationScanFrequency) return;
            _lastExpirationScan = now;
            // Works on a snapshot, so removals during the loop do not disturb enumeration.
            foreach (CacheEntry entry in _entries.Values.ToList())
            {
                if (entry.CheckExpired(now))
                    RemoveEntry(entry);
            }
        }

        private void CheckDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(typeof(MemoryCache).FullName);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Entries are dropped without running their eviction callbacks.
            _entries.Clear();
        }

        private sealed class SystemClock : ISystemClock
        {
            public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
        }
    }
}
