using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Shared.SpecializedCollections
{
    /// <summary>
    /// A dictionary keyed by a sequence of keys. Two key sequences are the same key when they hold
    /// equal items in the same order, so a fresh array with the same values finds the stored item.
    /// </summary>
    public class MultiKeyDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey[], TValue> _items = new Dictionary<TKey[], TValue>(new SequenceComparer());

        /// <summary>
        /// Getting an absent key throws KeyNotFoundException. The keys are copied on set, so a
        /// caller that changes its array later does not change the stored key.
        /// </summary>
        public TValue this[params TKey[] keys]
        {
            get => _items[keys];
            set => _items[keys.ToArray()] = value;
        }

        public bool TryGetValue(TKey[] keys, out TValue value)
        {
            return _items.TryGetValue(keys, out value);
        }

        private class SequenceComparer : IEqualityComparer<TKey[]>
        {
            public bool Equals(TKey[] x, TKey[] y)
            {
                return x.SequenceEqual(y);
            }

            public int GetHashCode(TKey[] keys)
            {
                int hash = 17;
                foreach (var key in keys)
                {
                    hash = hash * 31 + EqualityComparer<TKey>.Default.GetHashCode(key);
                }
                return hash;
            }
        }
    }
}
