using SharedLogicUtils.source.Services.Query.Responses;

namespace SharedLogicUtils.source.CardDex
{
    // Answer of the "get-card-dex-status" query.
    public class CardDexStatusResponse : RainierResponse
    {
    }
}
