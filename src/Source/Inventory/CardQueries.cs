/*
 * Loads card data during setup and serves owned-card lookups by forwarding to OwnedItemsHelper.
 * Setup first fetches the compendium from the inventory service, then optionally fetches the owned
 * cards, and logs how long each step takes. GetCardsAsync and GetCachedCards pass straight through
 * to the helper with the same service and config loader given to the constructor.
 */
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.Query;
using MatchLogic;
using Newtonsoft.Json;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using SharedLogicUtils.source.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;


namespace RainierClientSDK.Inventory
{
    public class CardQueries : ICardQueries
    {
        private IInventoryService inventoryService;
        private IConfigLoader configLoader;
        private IServiceQuery serviceQuery;
        private OwnedItemsHelper ownedItemsHelper;
        private ILogger logger;

        public CardQueries(IInventoryService inventoryService, IConfigLoader configLoader, IServiceQuery serviceQuery, OwnedItemsHelper ownedItemsHelper, ILogger logger)
        {
            this.inventoryService = inventoryService;
            this.configLoader = configLoader;
            this.serviceQuery = serviceQuery;
            this.ownedItemsHelper = ownedItemsHelper;
            this.logger = logger;
        }

        /// <summary>
        /// Returns true once both steps finish. It returns false only when a NullReferenceException
        /// escapes them.
        /// </summary>
        public async Task<bool> Setup(InventoryConfig inventoryConfig, Action<ErrorResponse> onError, bool forceUpdateCompendium = false, bool allItemsAlreadyLoadedFromService = false)
        {
            try
            {
                // This dictionary is local and never returned, so anything the helper writes into
                // it is dropped when Setup ends.
                Dictionary<string, int> tempDict = new Dictionary<string, int>();

                // One stopwatch times both phases. Restart zeroes it before the card load, so each
                // logged figure covers only its own call.
                Stopwatch sw = Stopwatch.StartNew();

                logger.Log($"[CardQueries] Begin GetCompendiumAsync", LogFlag.CardQuery);
                await inventoryService.GetCompendiumAsync(onError, forceUpdateCompendium);
                logger.Log($"[CardQueries] End GetCompendiumAsync after " + string.Format("'{0}' seconds", sw.Elapsed.TotalSeconds), LogFlag.CardQuery);

                
                // The compendium is fetched on every call, but the card load is skipped when the
                // caller says all items are already loaded or the config turns off auto-loading.
                if(!allItemsAlreadyLoadedFromService && inventoryConfig.cardsAutoLoadFromService)
                {
                    sw.Restart();
                    logger.Log($"[CardQueries] Begin GetCardsAsync", LogFlag.CardQuery);
                    // Passes false as the last argument, where GetCardsAsync below passes true.
                    await ownedItemsHelper.GetCardsAsync(inventoryService, configLoader, tempDict, onError, false);
                    logger.Log($"[CardQueries] End GetCardsAsync after " + string.Format("'{0}' seconds", sw.Elapsed.TotalSeconds), LogFlag.CardQuery);
                }

                return true;
            }
            catch (NullReferenceException e)
            {
                // Only null references become error 42030 plus a false result. Any other exception
                // propagates to whoever awaits Setup.
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42030, e.ToString()));
                return false;
            }
        }

        public async Task<Dictionary<string, int>> GetCardsAsync(Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            // Returns whatever dictionary the helper returns, filling the caller's reference the
            // same way.
            return await ownedItemsHelper.GetCardsAsync(inventoryService, configLoader, reference, onError, true);
        }

        public void GetCachedCards(ref Dictionary<string, int> reference)
        {
            ownedItemsHelper.GetCachedCards(ref reference);
        }
    }
}
