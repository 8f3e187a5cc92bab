/*
 * Game data and card data come back as raw JSON strings that the caller must deserialize itself;
 * an offline match answer carries a PlayerSettings customization.
 */
using SharedSDKUtils;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class GameDataResponse : RainierResponse
    {
        // JSON of a GameDataCacheMessage
        public string gameData;
    }

    public class CardDataResponse : RainierResponse
    {
        // JSON of a List<CardSource>
        public string cardData;
    }

    public class OfflineMatchResponse : RainierResponse
    {
        public PlayerSettings customization;
    }
}
