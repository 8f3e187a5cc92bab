/*
 * Loads, on first need, a map from bad GUIDs to mismatch items, read from the "valuesKey" value of
 * "compendium-mismatches_0.0", and answers lookups from it. LoadMismatchDictionaryIfNecessary must
 * be awaited before TryGetValue can find anything. Until then, or if the load yields null, lookups
 * return false, and the next load call tries again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.source.Config;
using SharedLogicUtils.source.DataTypes;

namespace RainierClientSDK.CompendiumLoader
{
    public class RainierCompendiumMismatchLoader : ICompendiumMismatchLoader
    {
        private             Dictionary<string, CompendiumMismatchItem>           _compendiumMismatches;
        private readonly    IConfigLoader                                        _configLoader;

        public RainierCompendiumMismatchLoader( IConfigLoader configLoader)
        {
            _configLoader = configLoader;
        }

        public async Task LoadMismatchDictionaryIfNecessary()
        {
            if (_compendiumMismatches == null)
            {
                // No onError callback is passed, so failures show only as a null result.
                _compendiumMismatches = await _configLoader.GetValueAsync<Dictionary<string, CompendiumMismatchItem>>("compendium-mismatches_0.0", "valuesKey");
            }
        }

        public bool TryGetValue(string badGuid, out CompendiumMismatchItem compendiumMismatchItem)
        {
            if (_compendiumMismatches == null)
            {
                compendiumMismatchItem = null;
                return false;
            }
            return _compendiumMismatches.TryGetValue(badGuid, out compendiumMismatchItem);
        }
    }
}
