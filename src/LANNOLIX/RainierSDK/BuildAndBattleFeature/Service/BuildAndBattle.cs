using System;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;

namespace LANNOLIX.RainierSDK.BuildAndBattleFeature.Service
{
    // The game's entry point to Build & Battle: the set-up hands it the run queries, which the game calls through Query.
    public static class BuildAndBattle
    {
        public static IBuildAndBattleQuery Query { get; private set; }

        // The set-up also hands the wallet and owned-items updates; no Build & Battle answer carries items or currency to apply.
        public static void Setup(IBuildAndBattleQuery buildAndBattleQuery, Action<CurrencyType, long> updateCurrency, Func<ItemData, Action<ErrorResponse>, bool> addItem)
        {
            Query = buildAndBattleQuery;
        }
    }
}
