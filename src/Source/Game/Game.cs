using System;
using System.Threading.Tasks;
using MatchLogic;
using RainierClientSDK.Query;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.source.Game
{
    /// <summary>
    /// Static facade over GameQueries. Setup must be called before GetGameDataAsync, which uses the
    /// helper without a check.
    /// </summary>
    public static class Game
    {
        private static GameQueries helper;
        /// <summary>
        /// Sets up the handler
        /// </summary>
        /// <param name="serviceQuery">Query client</param>
        public static bool Setup(IServiceQuery serviceQuery)
        {
            // Each Setup call builds a fresh GameQueries over the given client and drops the
            // previous one.
            helper = new GameQueries(serviceQuery);
            return true;
        }

        /// <summary>
        /// Gets the local information from the service and deserializes it back to the GameDataCacheMessage.
        /// </summary>
        /// <returns>GameDataCacheMessage from cache.</returns>
        /// <param name="board">The board for the game mode.</param>
        /// <param name="onError">OnError.</param>
        public static async Task<GameDataCacheMessage> GetGameDataAsync(BoardEntity board, Action<ErrorResponse> onError)
        {
            return await helper.GetGameDataAsync(board, onError);
        }
    }
}
