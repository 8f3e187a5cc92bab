/*
 * Build & Battle response types; all but the items response add nothing to RainierResponse.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.Services.Query.Responses;

namespace LANNOLIX.RainierSDK.BuildAndBattleFeature.Service
{
    public class BuildAndBattleResponse : RainierResponse
    {
    }

    public class BuildAndBattleCardInventoryResponse : RainierResponse
    {
    }

    public class BuildAndBattleUpfrontCardsResponse : RainierResponse
    {
    }

    public class BuildAndBattleEventResponse : RainierResponse
    {
    }

    // The items a claim grants (or that are still to be claimed).
    public class BuildAndBattleItemsResponse : RainierResponse
    {
        /// <summary>
        /// BuildAndBattle.ClaimRewardsAndCardInventory checks this for null before applying any
        /// item to the wallet or to the owned items.
        /// </summary>
        public List<ItemData> items;
    }
}
