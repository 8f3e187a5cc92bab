/*
 * Booster and battle box queries: Setup takes an inventory configuration, with flags to force a
 * compendium refresh or mark items as already loaded from the service; each item kind has an
 * asynchronous fetch and a cached read into a string-to-count map, plus a versioned open call that
 * returns its own response type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using ClientNetworking.Models.Inventory;

namespace RainierClientSDK.source.Inventory.Booster {
    public interface IBoosterQueries {
        Task<bool> Setup(RainierClientSDK.Inventory.Models.InventoryConfig inventoryConfig,
            System.Action<ErrorResponse> onError,
            bool forceUpdateCompendium = false,
            bool allItemsAlreadyLoadedFromService = false);
        Task<Dictionary<string, int>> GetBoostersAsync(
            Dictionary<string, int> reference,
            System.Action<ErrorResponse> onError);
        /// <summary>
        /// Cached read that returns nothing and awaits nothing; passing by ref lets the caller's
        /// map variable itself be replaced.
        /// </summary>
        void GetCachedBoosters(
            ref Dictionary<string, int> reference);
        Task<BoosterOpenResponse> OpenBoosterAsync_V_0_5(
            BoosterContext boosterContext,
            System.Action<ErrorResponse> onError);
        Task<Dictionary<string, int>> GetBattleBoxesAsync(
            Dictionary<string, int> reference,
            System.Action<ErrorResponse> onError);
        void GetCachedBattleBoxes(
            ref Dictionary<string, int> reference);
        Task<BattleBoxOpenResponse> OpenBattleBoxAsync_V_1_1(
            BattleBoxContext battleBoxContext,
            System.Action<ErrorResponse> onError);
    }
}
