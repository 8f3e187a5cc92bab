using System;
using System.Threading.Tasks;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;

namespace LANNOLIX.RainierSDK.BuildAndBattleFeature.Service
{
    // The game's entry point to Build & Battle: the set-up hands it the run queries, which the game calls through Query,
    // and the wallet and owned-items updates, which a claim applies its granted items to.
    public static class BuildAndBattle
    {
        public static IBuildAndBattleQuery Query { get; private set; }

        private static Action<CurrencyType, long> updateCurrency;
        private static Func<ItemData, Action<ErrorResponse>, bool> addItem;

        public static void Setup(IBuildAndBattleQuery buildAndBattleQuery, Action<CurrencyType, long> updateCurrency, Func<ItemData, Action<ErrorResponse>, bool> addItem)
        {
            Query = buildAndBattleQuery;
            BuildAndBattle.updateCurrency = updateCurrency;
            BuildAndBattle.addItem = addItem;
        }

        // Claims the run's rewards and card inventory: currency items go to the wallet, the other items to the owned items.
        public static async Task<BuildAndBattleItemsResponse> ClaimRewardsAndCardInventory(Action<ErrorResponse> onError)
        {
            BuildAndBattleItemsResponse response = await Query.ClaimRewardsAndCardInventory(onError);
            if (response?.items != null)
            {
                WalletServiceUtils.UpdateWalletCacheForCurrencyItems(updateCurrency.Invoke, response.items);
                foreach (ItemData item in response.items)
                {
                    addItem(item, onError);
                }
            }
            return response;
        }
    }
}
