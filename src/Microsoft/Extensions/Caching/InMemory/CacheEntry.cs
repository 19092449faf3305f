using System;
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Abstractions;

namespace Microsoft.Extensions.Caching.InMemory
{
    /// <summary>
    /// One entry of a MemoryCache. It is stored in the cache when disposed.
    /// </summary>
    internal class CacheEntry : ICacheEntry
    {
        /// <summary>
        /// The owning cache, which the entry adds itself to on Dispose and reports to when a change
        /// token fires.
        /// </summary>
        private readonly MemoryCache _cache;
        private readonly List<IDisposable> _tokenRegistrations = new List<IDisposable>();
        private TimeSpan? _absoluteExpirationRelativeToNow;
        private TimeSpan? _slidingExpiration;
        /// <summary>
        /// Set by the first Dispose so the entry is handed to the cache only once.
        /// </summary>
        private bool _added;
        /// <summary>
        /// Makes the post-eviction callbacks run at most once, however many removal paths reach
        /// this entry.
        /// </summary>
        private bool _callbacksInvoked;

        internal CacheEntry(object key, MemoryCache cache)
        {
            Key = key;
            _cache = cache;
        }

        public object Key { get; }
        public object Value { get; set; }
        public DateTimeOffset? AbsoluteExpiration { get; set; }

        public TimeSpan? AbsoluteExpirationRelativeToNow
        {
            get => _absoluteExpirationRelativeToNow;
            set
            {
                // Zero and negative values throw. Null passes the check, since a lifted comparison
                // with null is false, so null clears the setting.
                if (value <= TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException(nameof(AbsoluteExpirationRelativeToNow), value, "The relative expiration value must be positive.");
                _absoluteExpirationRelativeToNow = value;
            }
        }

        public TimeSpan? SlidingExpiration
        {
            get => _slidingExpiration;
            set
            {
                if (value <= TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException(nameof(SlidingExpiration), value, "The sliding expiration value must be positive.");
                _slidingExpiration = value;
            }
        }

        public IList<IChangeToken> ExpirationTokens { get; } = new List<IChangeToken>();
        public IList<PostEvictionCallbackRegistration> PostEvictionCallbacks { get; } = new List<PostEvictionCallbackRegistration>();
        public CacheItemPriority Priority { get; set; } = CacheItemPriority.Normal;

        internal DateTimeOffset LastAccessed { get; set; }
        internal EvictionReason EvictionReason { get; private set; }
        internal bool IsExpired { get; private set; }

        /// <summary>
        /// Only the first reason is kept: an entry marked Replaced and later Removed still reports
        /// Replaced. Each call disposes the token registrations and empties the list, so a second
        /// call disposes nothing twice.
        /// </summary>
        internal void SetExpired(EvictionReason reason)
        {
            if (EvictionReason == EvictionReason.None)
                EvictionReason = reason;
            IsExpired = true;
            foreach (IDisposable registration in _tokenRegistrations)
                registration?.Dispose();
            _tokenRegistrations.Clear();
        }

        /// <summary>
        /// Checks are made in order: already expired, absolute deadline, sliding period, change
        /// tokens. A deadline equal to now counts as expired. For example, a sliding period of 5
        /// minutes with a last access at 10:00 expires at 10:05.
        /// </summary>
        internal bool CheckExpired(DateTimeOffset now)
        {
            if (IsExpired) return true;
            if (AbsoluteExpiration.HasValue && AbsoluteExpiration.Value <= now)
            {
                SetExpired(EvictionReason.Expired);
                return true;
            }
            if (SlidingExpiration.HasValue && now - LastAccessed >= SlidingExpiration.Value)
            {
                SetExpired(EvictionReason.Expired);
                return true;
            }
            foreach (IChangeToken token in ExpirationTokens)
            {
                if (token != null && token.HasChanged)
                {
                    SetExpired(EvictionReason.TokenExpired);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only tokens with active callbacks are registered; the rest are seen only when
        /// CheckExpired polls HasChanged. The entry is passed as state, so the callback captures
        /// nothing.
        /// </summary>
        internal void AttachTokens()
        {
            foreach (IChangeToken token in ExpirationTokens)
            {
                if (token != null && token.ActiveChangeCallbacks)
                    _tokenRegistrations.Add(token.RegisterChangeCallback(state => ((CacheEntry)state).TokenChanged(), this));
            }
        }

        /// <summary>
        /// Runs from the token's callback, so it can come from any thread. The cache removes the
        /// entry only if its key still maps to this entry.
        /// </summary>
        private void TokenChanged()
        {
            SetExpired(EvictionReason.TokenExpired);
            _cache.EntryExpired(this);
        }

        internal void InvokeEvictionCallbacks()
        {
            if (_callbacksInvoked) return;
            _callbacksInvoked = true;
            foreach (PostEvictionCallbackRegistration registration in PostEvictionCallbacks)
                registration?.EvictionCallback?.Invoke(Key, Value, EvictionReason, registration.State);
        }

        /// <summary>
        /// The entry is stored on the first Dispose only; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_added) return;
            _added = true;
            _cache.SetEntry(this);
        }
    }
}
