// Stand-in for the Halide utility library: only the members the API calls.
using System;

namespace Halide
{
    /// <summary>
    /// A process-local cache. Values are kept by reference; a stored null counts as present.
    /// </summary>
    public interface ICacheService
    {
        /// <summary>Stores a value until the given absolute time (local or UTC, by its Kind).</summary>
        void Add<T>(string key, T value, DateTime absoluteExpiry);

        /// <summary>Stores a value with no expiry.</summary>
        void AddPermanent<T>(string key, T value);

        /// <summary>The stored value, or default(T) when it is missing, expired or not a T.</summary>
        T Value<T>(string key);

        bool Exists(string key);

        void Delete(string key);

        void DeleteByKeyPrefix(string prefix);
    }
}
