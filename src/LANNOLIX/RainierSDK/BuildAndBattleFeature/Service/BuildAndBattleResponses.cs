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

    // Reward items of finished runs (unclaimed, or just claimed).
    public class BuildAndBattleItemsResponse : RainierResponse
    {
        public List<ItemData> items;
    }
}
