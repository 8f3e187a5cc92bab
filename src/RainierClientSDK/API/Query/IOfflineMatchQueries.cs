/*
 * Asynchronously fetches AI player settings for a game mode, reporting failures through a
 * callback.
 */
using System.Threading.Tasks;
using MatchLogic;
using SharedLogicUtils.DataTypes;
using SharedSDKUtils;

namespace RainierClientSDK.source.OfflineMatch {
    public interface IOfflineMatchQueries {
        public Task<PlayerSettings> GetAICustomizations(GameMode gameMode, System.Action<ErrorResponse> onError);
    }
}
