/*
 * Caches values of T in a tree of nested dictionaries, one level per key, so a value is addressed
 * by a key path such as url, user, password. CacheValue creates any missing inner levels and
 * overwrites the value at the last key; GetValue walks the same path and returns null at the first
 * missing level. Both hold one lock for the whole walk, so reads and writes on one instance never
 * interleave.
 */
using System.Collections.Generic;

namespace RenvaVex
{
    public class CacheDictionary<T> where T:class
    {
        #region Private Fields

        /// <summary>
        /// Inner nodes are Dictionary&lt;object, object&gt; and leaves are T; keys compare by their
        /// own Equals, so a null key throws.
        /// </summary>
        private Dictionary<object,object> _cache = new Dictionary<object, object>();
        private object _sync = new object();
        #endregion
        #region Public Methods

        public void CacheValue(T value, params object[] keys)
        {
            var cache = _cache;
            lock (_sync)
            {
                // With no keys the loop doesn't run and nothing is stored.
                for (int i = 0; i < keys.Length; i++)
                {
                    var key = keys[i];
                    if (i == keys.Length - 1)
                    {
                        if (!cache.ContainsKey(key))
                            cache.Add(key, value);
                        else
                            cache[key] = value;
                    }
                    else
                    {
                        if (!cache.ContainsKey(key))
                        {
                            var subCache = new Dictionary<object, object>();
                            cache.Add(key, subCache);
                            cache = subCache;
                        }
                        else
                            cache = (Dictionary<object, object>)cache[key];
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when any level is missing or when no keys are given. Like CacheValue, it
        /// walks the levels under the shared lock.
        /// </summary>
        public T GetValue(params object[] keys)
        {
            var result = _cache;
            lock (_sync)
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    var key = keys[i];
                    if (i == keys.Length - 1)
                    {
                        // A shorter path than was stored lands on an inner dictionary;
                        // CacheValue(v, "a", "b") then GetValue("a") makes this cast to T throw.
                        if (result.ContainsKey(key))
                            return (T)result[key];
                        return null;
                    }
                    else if (!result.ContainsKey(key))
                        return null;
                    else
                        result = (Dictionary<object, object>)result[key];
                }
            }
            return null;
        }
        #endregion
    }
}
