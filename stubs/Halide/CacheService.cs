// Stand-in for the Halide utility library: only the members the API calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Halide
{
    /// <summary>
    /// In-memory, thread-safe ICacheService. Values are held by reference, never serialized.
    /// </summary>
    public class CacheService : ICacheService
    {
        private sealed class Entry
        {
            public object Value;
            public DateTime ExpiresUtc;
        }

        private readonly ConcurrentDictionary<string, Entry> entries = new ConcurrentDictionary<string, Entry>();

        public void Add<T>(string key, T value, DateTime absoluteExpiry)
        {
            entries[key] = new Entry { Value = value, ExpiresUtc = absoluteExpiry.ToUniversalTime() };
        }

        public void AddPermanent<T>(string key, T value)
        {
            entries[key] = new Entry { Value = value, ExpiresUtc = DateTime.MaxValue };
        }

        public T Value<T>(string key)
        {
            return TryGet(key, out object value) && value is T result ? result : default;
        }

        public bool Exists(string key)
        {
            return TryGet(key, out _);
        }

        public void Delete(string key)
        {
            entries.TryRemove(key, out _);
        }

        public void DeleteByKeyPrefix(string prefix)
        {
            foreach (string key in entries.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    entries.TryRemove(key, out _);
                }
            }
        }

        private bool TryGet(string key, out object value)
        {
            value = null;
            if (!entries.TryGetValue(key, out Entry entry))
            {
                return false;
            }
            if (entry.ExpiresUtc <= DateTime.UtcNow)
            {
                // Remove only this expired entry, not one a concurrent Add has just put in its place.
                entries.TryRemove(new KeyValuePair<string, Entry>(key, entry));
                return false;
            }
            value = entry.Value;
            return true;
        }
    }
}
