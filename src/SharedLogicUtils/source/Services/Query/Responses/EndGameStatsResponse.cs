/*
 * Carries nothing beyond the inherited error and message of RainierResponse.
 */
namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class EndGameStatsResponse : RainierResponse
    {
    }
}
