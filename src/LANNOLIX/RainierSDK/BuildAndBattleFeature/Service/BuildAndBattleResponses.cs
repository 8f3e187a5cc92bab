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

    public class BuildAndBattleItemsResponse : RainierResponse
    {
    }
}
