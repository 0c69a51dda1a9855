using System;
using System.Collections.Generic;
using System.Linq;

namespace Flashback.Common
{
    public enum ExpirationType
    {
        /// <summary>The lifetime counts from when the entry was added.</summary>
        Absolute,

        /// <summary>The lifetime counts from the last time the entry was added.</summary>
        Sliding
    }

    /// <summary>
    /// A cache whose entries expire after a time; keys are normalised by the given function.
    /// </summary>
    public class ExpiringCache<TKey, TValue>
    {
        private readonly Dictionary<TKey, KeyValuePair<TValue, DateTime>> entries = new Dictionary<TKey, KeyValuePair<TValue, DateTime>>();

        private readonly ExpirationType expirationType;

        private readonly TimeSpan expiration;

        private readonly Func<TKey, TKey> keyNormalizer;

        public ExpiringCache(ExpirationType expirationType, TimeSpan expiration, Func<TKey, TKey> keyNormalizer)
        {
            this.expirationType = expirationType;
            this.expiration = expiration;
            this.keyNormalizer = keyNormalizer;
        }

        public void Add(TKey key, TValue value)
        {
            lock (this.entries)
            {
                var now = DateTime.UtcNow;
                foreach (var expired in this.entries.Where(e => now - e.Value.Value > this.expiration).Select(e => e.Key).ToArray())
                {
                    this.entries.Remove(expired);
                }

                key = this.keyNormalizer(key);
                var added = this.expirationType == ExpirationType.Absolute && this.entries.TryGetValue(key, out var entry) ? entry.Value : now;
                this.entries[key] = new KeyValuePair<TValue, DateTime>(value, added);
            }
        }
    }
}
