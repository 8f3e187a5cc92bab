using System;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;

namespace LANNOLIX.RainierSDK.BuildAndBattleFeature.Service
{
    // The game's entry point to Build & Battle. Claimed rewards go into the owned-items and wallet caches.
    public static class BuildAndBattle
    {
        private static IBuildAndBattleQuery query;
        private static Action<CurrencyType, long> updateCachedCurrency;
        private static Func<ItemData, Action<ErrorResponse>, bool> addItemToCache;

        public static void Setup(IBuildAndBattleQuery buildAndBattleQuery, Action<CurrencyType, long> updateCurrency, Func<ItemData, Action<ErrorResponse>, bool> addItem)
        {
            query = buildAndBattleQuery;
            updateCachedCurrency = updateCurrency;
            addItemToCache = addItem;
        }

        public static Task<BuildAndBattleResponse> GetRun(Action<ErrorResponse> onError) => query.GetRun(onError);

        public static Task<BuildAndBattleResponse> DeductCurrencyStartRun(Action<ErrorResponse> onError) => query.DeductCurrencyStartRun(onError);

        public static Task<BuildAndBattleResponse> EndRun(Action<ErrorResponse> onError) => query.EndRun(onError);

        public static Task<BuildAndBattleCardInventoryResponse> GetCardInventory(Action<ErrorResponse> onError) => query.GetCardInventory(onError);

        public static Task<BuildAndBattleUpfrontCardsResponse> GetUpfrontCards(Action<ErrorResponse> onError) => query.GetUpfrontCards(onError);

        public static Task<BuildAndBattleItemsResponse> GetUnclaimedRewards(Action<ErrorResponse> onError) => query.GetUnclaimedRewards(onError);

        public static Task<BuildAndBattleEventResponse> GetCurrentEvent(Action<ErrorResponse> onError) => query.GetCurrentEvent(onError);

        public static async Task<BuildAndBattleItemsResponse> ClaimRewardsAndCardInventory(Action<ErrorResponse> onError)
        {
            var response = await query.ClaimRewardsAndCardInventory(onError);
            if (response?.items != null)
            {
                foreach (var item in response.items)
                {
                    addItemToCache(item, onError);
                    if (CurrencyConversion.CurrencyForItemType.TryGetValue(item.itemType, out var currency))
                    {
                        updateCachedCurrency(currency, item.amount);
                    }
                }
            }
            return response;
        }
    }
}
