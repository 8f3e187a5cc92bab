/*
 * Keeps a thread-safe map from compendium document names to key/GUID compendiums, filled from
 * config documents through an IConfigLoader. LoadCompendiums first builds the "card-compendium"
 * entry by reading the set manifest and merging each listed set's compendium document. It then
 * loads each default document for the current version. A new compendium replaces an entry only
 * when its load succeeds, so a failed refresh keeps the earlier one. Lookups search the card
 * compendium first and then the defaults in array order, returning the first match, and
 * ToSingleCompendium merges all loaded entries into one.
 */
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.source.Config;
using RainierCompendium;
using SharedLogicUtils.Config.Models;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.BattleBox;
using SharedLogicUtils.Utils;

namespace RainierClientSDK.CompendiumLoader
{
    public class RainierCompendiumLoader : ICompendiumLoader
    {
        private readonly           IConfigLoader                                      _configLoader;
        /// <summary>
        /// Keyed by "card-compendium" or a default document id; entries are written only after a
        /// successful load and are never removed here.
        /// </summary>
        private readonly           ConcurrentDictionary<string, RainierCompendium.Compendium> compendiumDictionary = new ConcurrentDictionary<string, RainierCompendium.Compendium>();
        /// <summary>
        /// Set only at the end of LoadCompendiums, so it reflects the outcome of the most recent
        /// call.
        /// </summary>
        public                     bool                                                                    isLoaded { get; private set; }

        /// <summary>
        /// Documents loaded besides the card compendium; the third id comes from BattleBoxConfig.
        /// The array order is also the search order used by TryGetGuid and TryGetKey after the card
        /// compendium.
        /// </summary>
        private static readonly    string[]                                                                CompendiumConfigDocs = new []
                                                                                                                                       {
                                                                                                                                       "avatar-compendium_0.0",
                                                                                                                                       "booster-compendium_0.0",
                                                                                                                                       BattleBoxConfig.DOC_COMPENDIUM,
                                                                                                                                       "deck-customization-compendium_0.0"
                                                                                                                                       };
        
        private static readonly    SemVer                                                                  currentVer              = new SemVer(1, 1, 0);

        /// <summary>
        /// The list is registered under 1.1.0, the same value as currentVer, so DefaultCompendiums
        /// resolves to CompendiumConfigDocs.
        /// </summary>
        private static readonly    SemVerDictionary<IReadOnlyCollection<string>>                           defaultCompendiumsByVersion = new SemVerDictionary<IReadOnlyCollection<string>>().RegisterVersion(new SemVer(1, 1, 0), CompendiumConfigDocs);

        private static IEnumerable<string> DefaultCompendiums
        {
            get
            {
                // The returned flag and the third out value are discarded; only the resolved
                // collection is used.
                defaultCompendiumsByVersion.TryGetVersion(currentVer, out var compendiums, out _);
                return compendiums;
            }
        }

        public RainierCompendiumLoader(IConfigLoader configLoader)
        {
            _configLoader = configLoader;
        }

        /// <summary>
        /// With forceUpdate false, only documents not yet in the dictionary are fetched, so
        /// repeated calls retry just the missing ones. With true, every document is fetched again.
        /// Documents are awaited one after another, and per-document failures go to onError. The
        /// result is isLoaded after this pass.
        /// </summary>
        public async Task<bool> LoadCompendiums(bool forceUpdate, Action<ErrorResponse> onError)
        {
            //card compendium
            if (ShouldUpdateCompendiumInDictionary("card-compendium", forceUpdate))
            {
                // Filled as a fresh instance and swapped in only on success, so readers never see
                // a half-built card compendium.
                var cardCompendium = new RainierCompendium.Compendium();
                if (await TryAddCardCompendium(_configLoader, cardCompendium, onError))
                {
                    compendiumDictionary["card-compendium"] = cardCompendium;
                }
            }

            // rest of compendiums
            foreach (var compendiumDoc in DefaultCompendiums)
            {
                if (ShouldUpdateCompendiumInDictionary(compendiumDoc, forceUpdate))
                {
                    var compendium = new RainierCompendium.Compendium();
                    if (await TryAddCompendiumAsync(compendiumDoc, _configLoader, compendium, onError))
                    {
                        compendiumDictionary[compendiumDoc] = compendium;
                    }
                }
            }

            // Example: if only "booster-compendium_0.0" fails, this returns false, but the card
            // compendium and the other loaded documents stay usable for lookups.
            isLoaded = CheckIfFullyLoaded();
            return isLoaded;
        }

        /// <summary>
        /// True when a refresh is forced or the document has not been stored yet.
        /// </summary>
        private bool ShouldUpdateCompendiumInDictionary(string compendiumDocName, bool forceUpdate)
        {
            // everything should have changed or doesn't exist in the dictionary
            if (forceUpdate) return true;

            // it's not in the dictionary ... so yes
            return !compendiumDictionary.ContainsKey(compendiumDocName);
        }

        /// <summary>
        /// True only when "card-compendium" and every default document are all present in the
        /// dictionary.
        /// </summary>
        private bool CheckIfFullyLoaded()
        {
            if (compendiumDictionary.Count == 0)
            {
                return false;
            }
            if (!compendiumDictionary.ContainsKey("card-compendium"))
            {
                return false;
            }

            foreach (var docName in DefaultCompendiums)
            {
                if (!compendiumDictionary.ContainsKey(docName))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A key present in several compendiums resolves to the card compendium's GUID first, then
        /// to the earliest default document that has it.
        /// </summary>
        public bool TryGetGuid(string key, out string guid)
        {
            // loop through all dictionaries looking for a result returning the first result
            if (TryGetGuid("card-compendium", key, out guid)) return true;

            foreach (var compendiumName in DefaultCompendiums)
            {
                if (TryGetGuid(compendiumName, key, out guid)) return true;
            }
            return false;
        }

        /// <summary>
        /// A compendium that has not been loaded yields false with a null guid.
        /// </summary>
        public bool TryGetGuid(string compendiumName, string key, out string guid)
        {
            if (compendiumDictionary.TryGetValue(compendiumName, out var compendium))
            {
                return compendium.TryGetGuid(key, out guid);
            }

            guid = null;
            return false;
        }

        /// <summary>
        /// The reverse of TryGetGuid, with the same search order: card compendium first, then the
        /// defaults in order, first match wins.
        /// </summary>
        public bool TryGetKey(string guid, out string key)
        {
            // loop through all dictionaries looking for a result returning the first result
            if (TryGetKey("card-compendium", guid, out key)) return true;

            foreach (var compendiumName in DefaultCompendiums)
            {
                if (TryGetKey(compendiumName, guid, out key)) return true;
            }
            return false;
        }

        public bool TryGetKey(string compendiumName, string guid, out string key)
        {
            if (compendiumDictionary.TryGetValue(compendiumName, out var compendium))
            {
                return compendium.TryGetKey(guid, out key);
            }

            key = null;
            return false;
        }

        public bool TryGetCompendium(string compendiumName, out RainierCompendium.Compendium compendium)
        {
            if (compendiumDictionary.TryGetValue(compendiumName, out compendium))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// An unknown or unloaded name gives a new empty dictionary, never null.
        /// </summary>
        public Dictionary<string, string> ToClientServiceDictionary(string compendiumName)
        {
            if (compendiumDictionary.TryGetValue(compendiumName, out var compendium))
            {
                return compendium.ToClientServiceDictionary();
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Each loaded compendium is round-tripped through its client-service dictionary into one
        /// new instance. ConcurrentDictionary enumeration order is not defined, so this method does
        /// not fix which entry wins on a clash.
        /// </summary>
        public RainierCompendium.Compendium ToSingleCompendium()
        {
            var singleCompendium = new RainierCompendium.Compendium();
            foreach (var compendium in compendiumDictionary.Values)
            {
                singleCompendium.FromClientServiceDictionary(compendium.ToClientServiceDictionary());
            }

            return singleCompendium;
        }

        #region SpecificLoadCompendiums

        /// <summary>
        /// Reads the "sets" list from the "set-manifest_0.0" document, turns each name into a
        /// "&lt;name&gt;-compendium" document id at version 0.0, and fetches all of them in one
        /// batch. Returns false only when the manifest or its "sets" entry is missing. Set
        /// documents that do not arrive are reported through onError but still return true, so a
        /// partial card compendium gets stored.
        /// </summary>
        private async Task<bool> TryAddCardCompendium(IConfigLoader loader, RainierCompendium.Compendium compendium, Action<ErrorResponse> onError)
        {
            var setManifestContent = await loader.GetValueAsync<Dictionary<string, string[]>>("set-manifest_0.0", "manifest", onError);
            if (setManifestContent == null)
            {
                // error will be provided in response
                return false;
            }

            // Returns false here without calling onError itself.
            if (!setManifestContent.ContainsKey("sets"))
            {
                return false;
            }

            var setNames       = setManifestContent["sets"];
            var errorResponse  = new ErrorResponse();
            var setConfigIds   = new List<string>();
            
            foreach(var setName in setNames)
            {
                var id = setName+"-compendium";
                // Example: set "core" becomes the id ConfigUtils.GetDocumentID("core-compendium",
                // "0.0").
                setConfigIds.Add(ConfigUtils.GetDocumentID(id, "0.0"));
            }

            var setDocs = new List<SharedLogicUtils.Config.Models.ConfigDocument>();
            // Fetched documents are appended to setDocs, and errors from the loader are forwarded
            // to onError.
            await loader.GetDocumentsNonAllocAsync(setConfigIds, setDocs, response => onError?.Invoke(response));
            
            foreach (var setDoc in setDocs)
            {
                // A document without a "compendium" value is skipped, and its id stays in
                // setConfigIds, so it is reported below as missing.
                if (!setDoc.TryGetValue<Dictionary<string, string>>("compendium", out var setCompendiumContent))
                {
                    continue;
                }
                foreach (var compendiumPair in setCompendiumContent)
                {
                    // A GUID that is already mapped keeps its first key, so the earliest document
                    // in setDocs wins on duplicates.
                    if (!compendium.TryGetKey(compendiumPair.Value, out _))
                    {
                        compendium.SetPair(compendiumPair.Key, compendiumPair.Value);
                    }
                }
                // Removing the id marks it as received; whatever ids remain after the loop were
                // not returned or had no compendium.
                setConfigIds.Remove(setDoc.id);
            }

            foreach (var setConfigID in setConfigIds)
            {
                // Each unreceived id adds its own entry to the shared errorResponse.
                SharedLogicUtils.Utils.ErrorResponseUtils.GetErrorResponse(44001, $"could not get config compendium for set '{setConfigID}'", errorResponse);
            }

            // All missing sets are reported together in one onError call, and only when there is
            // at least one.
            if (errorResponse.errors.Count > 0)
            {
                onError?.Invoke(errorResponse);
            }

            return true;
        }

        /// <summary>
        /// Reads the "compendium" value of document id; null (the loader reports the error via
        /// onError) gives false. A GUID already present keeps its first key.
        /// </summary>
        private async Task<bool> TryAddCompendiumAsync(string id, IConfigLoader loader, RainierCompendium.Compendium compendium, Action<ErrorResponse> onError)
        {
            var dictionaryValue = await loader.GetValueAsync<Dictionary<string, string>>(id, "compendium", onError);
            if (dictionaryValue == null)
            {
                // error will be provided in response
                return false;
            }

            foreach (var pair in dictionaryValue)
            {
                if (!compendium.TryGetKey(pair.Value, out _))
                {
                    compendium.SetPair(pair.Key, pair.Value);
                }
            }

            return true;
        }

        #endregion
    }
}
