using System.Collections.Generic;

namespace RenvaVex
{
    /// <summary>
    /// Thread-safe cache of nested dictionaries, one level per key. The keys (a, b, c) are stored
    /// as root[a][b][c] = value. Callers must pass the same number of keys for a given path. A
    /// value stored with fewer keys sits where a sub-dictionary is expected, and the cast then
    /// fails.
    /// </summary>
    public class CashDictionary<T> where T:class
    {
        #region Private Fields

        private Dictionary<object,object> _cash = new Dictionary<object, object>();
        private object _sync = new object();
        #endregion
        #region Public Methods

        /// <summary>
        /// Creates missing intermediate levels and overwrites any existing value at the last key.
        /// With no keys, nothing is stored.
        /// </summary>
        public void CashValue(T value, params object[] keys)
        {
            var cash = _cash;
            lock (_sync)
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    var key = keys[i];
                    if (i == keys.Length - 1)
                    {
                        if (!cash.ContainsKey(key))
                            cash.Add(key, value);
                        else
                            cash[key] = value;
                    }
                    else
                    {
                        if (!cash.ContainsKey(key))
                        {
                            var subCash = new Dictionary<object, object>();
                            cash.Add(key, subCash);
                            cash = subCash;
                        }
                        else
                            cash = (Dictionary<object, object>)cash[key];
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when any level is missing or when no keys are given. Like CashValue, it
        /// walks the levels under the shared lock.
        /// </summary>
        public T GetValue(params object[] keys)
        {
            var result = _cash;
            lock (_sync)
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    var key = keys[i];
                    if (i == keys.Length - 1)
                    {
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
