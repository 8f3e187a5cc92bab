using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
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
    /// <summary>
    /// Local implementation that touches neither the service nor the cache. Setup succeeds, getters
    /// return new empty dictionaries, and opens return empty responses.
    /// </summary>
    public class LocalBoosterQueries : IBoosterQueries
    {
        /// <summary>
        /// Gets initial data for all handlers
        /// </summary>
        /// <returns><c>true</c>, if setup has passed, <c>false</c> otherwise.</returns>
        public async Task<bool> Setup(InventoryConfig inventoryConfig, Action<ErrorResponse> onError,
            bool forceUpdateCompendium = false, bool allItemsAlreadyLoadedFromService = false)
        {
            // Always true. No compendium or boosters are fetched, and every parameter is ignored.
            return true;
        }

        /// <summary>
        /// Gets cached boosters, updates reference with cached value if not empty, else makes request
        /// </summary>
        /// <param name="reference">Reference.</param>
        public async Task<Dictionary<string, int>> GetBoostersAsync(Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            // Returns a new empty dictionary; reference is neither read nor filled.
            return new Dictionary<string, int>();
        }

        /// <summary>
        /// Gets cached boosters, updates reference with cached value
        /// </summary>
        /// <param name="reference">Reference.</param>
        public void GetCachedBoosters(ref Dictionary<string, int> reference)
        {

        }

        /// <summary>
        /// Requests to open a booster pack then returns the response, if no errors updates cache of cards and booster packs
        /// </summary>
        /// <param name="boosterContext">Booster context.</param>
        /// <param name="onError">OnError.</param>
        public async Task<BoosterOpenResponse> OpenBoosterAsync_V_0_5(BoosterContext boosterContext, Action<ErrorResponse> onError)
        {
            // Returns an empty response. The context is not read and no cache is changed.
            return new BoosterOpenResponse();
        }

        /// <summary>
        /// Gets cached battle boxes, updates reference with cached value if not empty, else makes request
        /// </summary>
        /// <param name="reference">Reference.</param>
        /// <returns>returns dictionary updated dictionary</returns>
        public async Task<Dictionary<string, int>> GetBattleBoxesAsync(Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            // Returns a new empty dictionary; reference is neither read nor filled.
            return new Dictionary<string, int>();
        }

        /// <summary>
        /// Gets cached battle boxes, updates reference with cached value
        /// </summary>
        /// <param name="reference">Reference.</param>
        public void GetCachedBattleBoxes(ref Dictionary<string, int> reference)
        {
            
        }

        /// <summary>
        /// Requests to open a battle box then returns the response, if no errors updates cache of cards and battles boxes
        /// </summary>
        /// <param name="battleBoxContext">Battle box context.</param>
        public async Task<BattleBoxOpenResponse> OpenBattleBoxAsync_V_1_1(BattleBoxContext battleBoxContext, Action<ErrorResponse> onError)
        {
            // Returns an empty response without reading the context or changing any cache.
            return new BattleBoxOpenResponse();
        }
    }
}
