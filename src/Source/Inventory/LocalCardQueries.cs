/*
 * Implements ICardQueries without touching any service: setup always succeeds, GetCardsAsync
 * returns a new empty dictionary, and GetCachedCards leaves the caller's dictionary as it is.
 */
using RainierClientSDK.Inventory.Models;
using MatchLogic;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using SharedLogicUtils.source.Services.Query.Responses;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RainierClientSDK.Inventory
{
    public class LocalCardQueries : ICardQueries
    {
        public async Task<bool> Setup(InventoryConfig inventoryConfig, Action<ErrorResponse> onError, bool forceUpdateCompendium = false, bool allItemsAlreadyLoadedFromService = false)
        {
            // No awaits, so this completes synchronously and ignores every argument.
            return true;
        }

        public async Task<Dictionary<string, int>> GetCardsAsync(Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            // The caller's reference is not filled, so the caller should use the returned
            // dictionary, which is always empty.
            return new Dictionary<string, int>();
        }

        public void GetCachedCards(ref Dictionary<string, int> reference)
        {
        }
    }
}
