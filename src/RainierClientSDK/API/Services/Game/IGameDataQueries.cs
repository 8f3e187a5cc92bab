/*
 * Asynchronously fetches a game data cache message for a board, reporting failures through a
 * callback.
 */
using System.Threading.Tasks;
using MatchLogic;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.source.Game {
    public interface IGameDataQueries {
        Task<GameDataCacheMessage> GetGameDataAsync(BoardEntity board, System.Action<ErrorResponse> onError);
    }
}
