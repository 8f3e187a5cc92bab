/*
 * Each lookup direction has its own dictionary; SetPair writes both. FromClientServiceDictionary
 * loads a key-to-guid dictionary pair by pair through SetPair, and ToClientServiceDictionary hands
 * out the key-to-guid side.
 */
using System.Collections.Generic;

namespace RainierCompendium
{
    // A two-way map between item keys (client ids) and the platform's item guids.
    public class Compendium
    {
        private readonly Dictionary<string, string> guidsByKey = new Dictionary<string, string>();
        private readonly Dictionary<string, string> keysByGuid = new Dictionary<string, string>();

        public bool TryGetGuid(string key, out string guid)
        {
            return guidsByKey.TryGetValue(key, out guid);
        }

        public bool TryGetKey(string guid, out string key)
        {
            return keysByGuid.TryGetValue(guid, out key);
        }

        public void SetPair(string key, string value)
        {
            // Rebinding a key first drops the old guid's reverse entry: SetPair("a","g1") then
            // SetPair("a","g2") leaves TryGetKey("g1") failing and "g2" mapping back to "a".
            if (guidsByKey.TryGetValue(key, out var oldGuid))
            {
                keysByGuid.Remove(oldGuid);
            }
            guidsByKey[key] = value;
            keysByGuid[value] = key;
        }

        // key -> guid, the form the config documents and the client services use.
        public Dictionary<string, string> ToClientServiceDictionary()
        {
            // A copy, so edits to the result do not reach the compendium.
            return new Dictionary<string, string>(guidsByKey);
        }

        public void FromClientServiceDictionary(Dictionary<string, string> dictionary)
        {
            foreach (var pair in dictionary)
            {
                SetPair(pair.Key, pair.Value);
            }
        }
    }
}
