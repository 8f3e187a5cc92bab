/*
 * Declares the asynchronous Build & Battle run queries; each takes an error callback and returns a
 * typed response.
 */
using System;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace LANNOLIX.RainierSDK.BuildAndBattleFeature.Service
{
    // The server queries of a Build & Battle run.
    public interface IBuildAndBattleQuery
    {
        Task<BuildAndBattleResponse> GetRun(Action<ErrorResponse> onError);

        Task<BuildAndBattleResponse> DeductCurrencyStartRun(Action<ErrorResponse> onError);

        Task<BuildAndBattleResponse> EndRun(Action<ErrorResponse> onError);

        Task<BuildAndBattleCardInventoryResponse> GetCardInventory(Action<ErrorResponse> onError);

        Task<BuildAndBattleUpfrontCardsResponse> GetUpfrontCards(Action<ErrorResponse> onError);

        Task<BuildAndBattleItemsResponse> GetUnclaimedRewards(Action<ErrorResponse> onError);

        /// <summary>
        /// BuildAndBattle.ClaimRewardsAndCardInventory calls this and then applies the returned
        /// items locally, so a direct call skips that wallet and owned-items update.
        /// </summary>
        Task<BuildAndBattleItemsResponse> ClaimRewardsAndCardInventory(Action<ErrorResponse> onError);

        Task<BuildAndBattleEventResponse> GetCurrentEvent(Action<ErrorResponse> onError);
    }
}
