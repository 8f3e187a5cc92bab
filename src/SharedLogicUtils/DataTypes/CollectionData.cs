using System.Collections.Concurrent;
using System.Collections.Generic;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.source.Config;

namespace SharedLogicUtils.DataTypes
{
    public delegate void CollectionCreatedDelegate(CollectionData data);

    public delegate void CollectionUpdatedDelegate(CollectionData previous, CollectionData updated);

    // A player collection (deck, outfit) as the inventory service stores it; items are keyed by item id (compendium key).
    public class CollectionData
    {
        public string id;
        public string name;
        // "<type tag>,<type specific parts>", e.g. "deck,..." or "outfit,MALE"
        public string metadata;
        public string serverAuthoritativeMetadata;
        public long version;
        public ConcurrentDictionary<string, int> items = new ConcurrentDictionary<string, int>();

        // Maps guids the compendium no longer knows to their replacement through the mismatch table and adds them to items.
        public void TryRepairingCollectionData(Dictionary<string, int> badGuidMap, ICompendiumLoader compendiumLoader,
            ICompendiumMismatchLoader mismatchLoader, out List<string> failures, out Dictionary<string, string> successes)
        {
            failures = new List<string>();
            successes = new Dictionary<string, string>();

            foreach (KeyValuePair<string, int> badGuid in badGuidMap)
            {
                if (mismatchLoader.TryGetValue(badGuid.Key, out CompendiumMismatchItem mismatch)
                    && mismatch != null
                    && compendiumLoader.TryGetKey(mismatch.goodGuid, out string itemId))
                {
                    items.AddOrUpdate(itemId, badGuid.Value, (key, count) => count + badGuid.Value);
                    successes[badGuid.Key] = mismatch.goodGuid;
                }
                else
                {
                    failures.Add(badGuid.Key);
                }
            }
        }
    }
}
