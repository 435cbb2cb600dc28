/*
 * Turns an item name into an int with a case-insensitive FNV-1a hash and finds the matching
 * template in StartOfRound's item list. Hash 0 is kept for "no item", so no real name maps to it.
 * Find builds a hash-to-item dictionary lazily and rebuilds it whenever the list instance or its
 * count changes.
 */
using System.Collections.Generic;

namespace TheDrill.Networking
{
    /// <summary>
    /// Deterministic item identification by a hash of the item name.
    ///
    /// Every player has the same template items in StartOfRound.allItemsList (same
    /// names), so resolving by name gives the same item everywhere without any
    /// network round trip or id translation.
    /// Hash 0 means "no item".
    /// </summary>
    public static class ItemLookup
    {
        /// <summary>
        /// Hash-to-item map for the last list scanned; the two fields below record which list and
        /// count it was built from.
        /// </summary>
        private static readonly Dictionary<int, Item> Cache = new Dictionary<int, Item>();
        private static object _cachedList;
        private static int _cachedCount = -1;
        public static int Hash(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return 0;
            }
            unchecked
            {
                uint hash = 2166136261;
                // Lowercased first, so names differing only in letter case get the same hash.
                string lower = itemName.ToLowerInvariant();
                for (int i = 0; i < lower.Length; i++)
                {
                    hash ^= lower[i];
                    hash *= 16777619;
                }
                int result = (int)hash;
                // A name whose hash comes out as 0 is moved to 1, so 0 stays reserved for "no
                // item".
                return result == 0 ? 1 : result;
            }
        }

        public static int Hash(Item item)
        {
            return item == null ? 0 : Hash(item.itemName);
        }

        public static Item Find(int hash)
        {
            if (hash == 0)
            {
                return null;
            }
            List<Item> all = StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList?.itemsList : null;
            if (all == null)
            {
                return null;
            }
            // Rebuilds the map when the item list object is replaced or its count changes; on a
            // hash collision the first item in list order keeps the entry.
            if (!ReferenceEquals(all, _cachedList) || all.Count != _cachedCount)
            {
                Cache.Clear();
                foreach (Item candidate in all)
                {
                    if (candidate == null)
                    {
                        continue;
                    }
                    int h = Hash(candidate);
                    if (!Cache.ContainsKey(h))
                    {
                        Cache[h] = candidate;
                    }
                }
                _cachedList = all;
                _cachedCount = all.Count;
            }
            return Cache.TryGetValue(hash, out Item found) ? found : null;
        }
    }
}
