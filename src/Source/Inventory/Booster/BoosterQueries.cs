/*
 * Connects booster and battle box handling to the service and to the OwnedItemsHelper cache. Setup
 * loads the compendium and, unless told the items are already loaded, the owned boosters; the Get
 * methods delegate to OwnedItemsHelper. The two open methods turn each requested id into a config
 * document, collect the configs the query needs into the context and send the select query. On
 * success they update the owned-items cache: +1 for each card received and -1 for each pack or box
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using RainierClientSDK.Inventory;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes.BattleBox;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;
using SharedLogicUtils.source.Booster;
namespace RainierClientSDK.source.Inventory.Booster
{
    public class BoosterQueries : IBoosterQueries
    {
        private readonly IInventoryService inventoryService;
        private readonly IConfigLoader configLoader;
        private readonly IServiceQuery serviceQuery;
        private readonly OwnedItemsHelper ownedItemsHelper;
        private readonly ILogger logger;

        public BoosterQueries(IInventoryService inventoryService, IConfigLoader configLoader, IServiceQuery serviceQuery, OwnedItemsHelper ownedItemsHelper, ILogger logger)
        {
            this.inventoryService = inventoryService;
            this.configLoader = configLoader;
            this.serviceQuery = serviceQuery;
            this.ownedItemsHelper = ownedItemsHelper;
            this.logger = logger;
        }

        /// <summary>
        /// Gets initial data for all handlers
        /// </summary>
        /// <returns><c>true</c>, if setup has passed, <c>false</c> otherwise.</returns>
        public async Task<bool> Setup(InventoryConfig inventoryConfig, Action<ErrorResponse> onError,
            bool forceUpdateCompendium = false, bool allItemsAlreadyLoadedFromService = false)
        {
            // Only NullReferenceException is caught here. It is reported to onError with code
            // 42030 and makes Setup return false; any other exception propagates to the caller.
            try
            {
                // Passed to GetBoostersAsync as its reference argument and not read afterwards.
                var tempDict = new Dictionary<string, int>();
                var stopwatch = Stopwatch.StartNew();

                //these are dep injectors dont do async in their constructors
                logger.Log($"[BoosterQueries] Begin GetCompendiumAsync");
                // The compendium load always runs and finishes before any booster fetch starts.
                // forceUpdateCompendium is passed through unchanged.
                await inventoryService.GetCompendiumAsync(onError, forceUpdateCompendium);
                logger.Log($"[BoosterQueries] End GetCompendiumAsync after '{stopwatch.Elapsed.TotalSeconds}' seconds");

                //first load should have come from service, no need to requery
                if (!allItemsAlreadyLoadedFromService && inventoryConfig.boostersAutoLoadFromService)
                {
                    // Restarting the stopwatch makes the second log line time only the booster
                    // fetch.
                    stopwatch.Restart();
                    logger.Log($"[BoosterQueries] Begin GetBoostersAsync");
                    await ownedItemsHelper.GetBoostersAsync(inventoryService, configLoader, tempDict, onError, true);
                    logger.Log($"[BoosterQueries] End GetBoostersAsync after '{stopwatch.Elapsed.TotalSeconds}' seconds");
                }

                

                return true;
            }
            catch (System.NullReferenceException nre)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42030,
                    nre.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Gets cached boosters, updates reference with cached value if not empty, else makes request
        /// </summary>
        /// <param name="reference">Reference.</param>
        public async Task<Dictionary<string, int>> GetBoostersAsync(Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            // update the cache
            return await ownedItemsHelper.GetBoostersAsync(inventoryService, configLoader, reference, onError, true);
        }

        /// <summary>
        /// Gets cached boosters, updates reference with cached value
        /// </summary>
        /// <param name="reference">Reference.</param>
        public void GetCachedBoosters(ref Dictionary<string, int> reference)
        {
            // Delegates straight to OwnedItemsHelper with no service call. reference is passed by
            // ref, so the helper may replace the caller's dictionary.
            ownedItemsHelper.GetCachedBoosters(ref reference);
        }
        

        /// <summary>
        /// Requests to open a booster pack then returns the response, if no errors updates cache of cards and booster packs
        /// </summary>
        /// <param name="boosterContext">Booster context.</param>
        /// <param name="onError">OnError.</param>
        public async Task<BoosterOpenResponse> OpenBoosterAsync_V_0_5(BoosterContext boosterContext, Action<ErrorResponse> onError)
        {
            // The drop table IDs we load from the packQuantity Dictionary.
            List<String> dropTableConfigs = new List<String>();
            // The doc IDs of the booster packs the user is opening.
            Dictionary<String, int> nonRefPackQuery = new Dictionary<String, int>();

            // Process the packQuantity and load the booster definitions
            // to get their configured drop tables.
            foreach (KeyValuePair<string, int> pair in boosterContext.packQuantity)
            {
                // Each pack key becomes a config document id with the version string "0.0", and
                // the drop tables found for it are appended to dropTableConfigs.
                string documentId = ConfigUtils.GetDocumentID(pair.Key, "0.0");
                // Config problems are only reported through onError. The loop carries on, and the
                // open query is still sent with whatever drop tables were found.
                await CheckBoosterIdConfigMapping(onError, documentId, dropTableConfigs);
                nonRefPackQuery.Add(pair.Key, pair.Value);
            }
            // The context's packQuantity is swapped for a new dictionary with the same key/count
            // pairs, so the context no longer refers to the caller's original dictionary.
            boosterContext.packQuantity = nonRefPackQuery;
            // The card set compendium ids from the manifest, then the query name and type, are
            // filled in last and overwrite any values the caller set on these fields.
            boosterContext.compendiumConfigs = await QueryUtils.GetCardSetCompendiumIdsFromManifestAsync(this.configLoader);
            boosterContext.dropTableConfigs = dropTableConfigs;

            boosterContext.query = "booster-setup-open-booster";
            boosterContext.queryType = RainierContext.RainierContextType.BOOSTER_OPEN;

            var response = await serviceQuery.SelectQueryAsync<BoosterContext, BoosterOpenResponse>(boosterContext, (errorResponse) =>
            {
                onError?.Invoke(errorResponse);
            });

            // On success the cache is adjusted per booster. A booster with five cards gives five
            // +1 calls for the card ids and one -1 call for the booster id.
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                foreach (var newBooster in response.boosters)
                {
                    foreach (var newCard in newBooster.cards)
                    {
                        ownedItemsHelper.AddItemsToCacheByClientId(newCard, 1, onError);
                    }
                    ownedItemsHelper.AddItemsToCacheByClientId(newBooster.boosterId, -1, onError);
                }
            }

            return response;
        }
        
        /// <summary>
        /// Collects drop table ids for one booster document. A "boosterparent" entry, if the config
        /// has one, takes precedence and ends the lookup without adding any drop tables. Otherwise
        /// the "booster" definition is read, and every drop table of every entry is added,
        /// duplicates included.
        /// </summary>
        internal async Task CheckBoosterIdConfigMapping(Action<ErrorResponse> onError, string boosterDocId, List<string> dropTableConfigs)
        {
            var boosterParentTable = await configLoader.GetValueAsync<BoosterParentTable>(boosterDocId, "boosterparent");
            if (boosterParentTable != null)
            {
                // A parent table without entries is reported with code 44002, and the method still
                // returns without trying the "booster" key.
                if (boosterParentTable.entries == null)
                {
                    string error =
                        $"could not find value for BoosterParent '{boosterDocId}' key 'boosterparent'";
                    onError?.Invoke(
                        ErrorResponseUtils.GetErrorResponse(44002, error));
                }
                return;
            }
            
            var value = await configLoader.GetValueAsync<BoosterDefinition>(boosterDocId, "booster", (errorResponse) =>
            {
                onError?.Invoke(errorResponse);
            });

            // A missing definition, or one without entries, is reported with 44002 and adds
            // nothing.
            if (value?.entries == null)
            {
                string error =
                    $"could not find value for BoosterDefinition '{boosterDocId}' key 'booster'";
                onError?.Invoke(
                    ErrorResponseUtils.GetErrorResponse(44002, error));
                return;
            }

            foreach (var boosterEntry in value.entries)
            {
                foreach (var dropTable in boosterEntry.dropTables)
                {
                    dropTableConfigs.Add(dropTable.dropTableID);
                }
            }
        }


        // ------------------ Battle boxes ----------

        /// <summary>
        /// Gets cached battle boxes, updates reference with cached value if not empty, else makes request
        /// </summary>
        /// <param name="reference">Reference.</param>
        /// <returns>returns dictionary updated dictionary</returns>
        public async Task<Dictionary<string, int>> GetBattleBoxesAsync(Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            // update the cache
            return await ownedItemsHelper.GetBattleBoxesAsync(inventoryService, configLoader, reference, onError, true);
        }

        /// <summary>
        /// Gets cached battle boxes, updates reference with cached value
        /// </summary>
        /// <param name="reference">Reference.</param>
        public void GetCachedBattleBoxes(ref Dictionary<string, int> reference)
        {
            // Battle box version of GetCachedBoosters: it reads the cache only and sends no
            // request.
            ownedItemsHelper.GetCachedBattleBoxes(ref reference);
        }

        /// <summary>
        /// Requests to open a battle box then returns the response, if no errors updates cache of cards and battles boxes
        /// </summary>
        /// <param name="battleBoxContext">Battle box context.</param>
        public async Task<BattleBoxOpenResponse> OpenBattleBoxAsync_V_1_1(BattleBoxContext battleBoxContext, Action<ErrorResponse> onError)
        {
            var battleBoxConfigs = new List<string>();
           
            // Every box must resolve to a battlebox config. The first one that does not ends the
            // call with null before any query is sent, whereas the booster path keeps going.
            foreach (KeyValuePair<string, int> box in battleBoxContext.boxes)
            {
                var battleBoxDocId = ConfigUtils.GetDocumentID(box.Key, "0.0");
                battleBoxConfigs.Add(battleBoxDocId);

                //get the box values from the config
                var value = await configLoader.GetValueAsync<BattleBox>(battleBoxDocId, "battlebox", (errorResponse) =>
                {
                    onError?.Invoke(errorResponse);
                });

                if (value?.battleBoxes == null)
                {
                    string error =
                        $"could not find value for Battle Box '{battleBoxDocId}' key 'battlebox'";
                    onError?.Invoke(
                        ErrorResponseUtils.GetErrorResponse(44002, error));
                    return null;
                }
            }

            battleBoxContext.compendiumConfigs = await QueryUtils.GetCardSetCompendiumIdsFromManifestAsync(this.configLoader);
            // The battle box compendium document is appended after the card set compendium ids, so
            // the query receives both.
            battleBoxContext.compendiumConfigs.Add(BattleBoxConfig.DOC_COMPENDIUM);
            battleBoxContext.battleBoxConfigs = battleBoxConfigs;

            battleBoxContext.query = "booster-setup-open-battle-box";
            battleBoxContext.queryType = RainierContext.RainierContextType.BATTLE_BOX_OPEN;


            var response = await serviceQuery.SelectQueryAsync<BattleBoxContext, BattleBoxOpenResponse>(battleBoxContext, (errorResponse) =>
            {
                onError?.Invoke(errorResponse);
            });

            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                foreach (var box in response.battleBoxes)
                {
                    // A promo card is counted only when its id is non-empty. boxCards may be null,
                    // and in that case only the box itself is decremented.
                    if (!String.IsNullOrEmpty(box.claimedPromoCard))
                    {
                        ownedItemsHelper.AddItemsToCacheByClientId(box.claimedPromoCard, 1, onError);
                    }
                    
                    if (box.boxCards != null)
                    {
                        foreach (string card in box.boxCards)
                        {
                            ownedItemsHelper.AddItemsToCacheByClientId(card, 1, onError);
                        }
                    }
                    
                        
                    // Each opened box is removed from the cache with -1. A box with a promo card
                    // and three box cards gives four +1 calls and one -1 call.
                    ownedItemsHelper.AddItemsToCacheByClientId(box.battleBoxId, -1, onError);
                }

            }

            return response;
        }
    }
}
