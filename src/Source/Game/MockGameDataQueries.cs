/*
 * Gets game data through the mock platform client. If the GameDataCache lacks rules and actions
 * for the board's mode, it sends a GAME_DATA message and polls the cache until they arrive or the
 * wait runs out. It then builds the message from the board's own actions and rules.
 */
using System;
using System.Threading.Tasks;
using MatchLogic;
using MockPlatformSDK;
using SharedLogicUtils.DataTypes;
using SharedSDKUtils;

namespace RainierClientSDK.source.Game
{
    public class MockGameDataQueries : IGameDataQueries
    {
        private const int INTERVAL = 200;
        private const int MAX_DURATION = 10000;
        
        /// <summary>
        /// Gets the game data message from the mock.
        /// </summary>
        /// <returns>GameDataCacheMessage from cache.</returns>
        /// <param name="board">The board for the game mode.</param>
        /// <param name="onError">OnError.</param>
        public async Task<GameDataCacheMessage> GetGameDataAsync(BoardEntity board, Action<ErrorResponse> onError)
        {
            var gameMode = board.gameMode;
            if (!GameDataCache.HasRulesAndActionsForGameMode(gameMode))
            {
                var timeoutMs = MAX_DURATION;
                ClientHandler.instance.MockClient.SendGameMessage(new ServerMessage(MessageType.GAME_DATA, board, ClientHandler.instance.accountID,
                    default(Guid).ToString(), MatchService._gameID, 0));
                // Polls every 200 ms for at most 10000 ms, which is up to 50 checks. On timeout no
                // error is raised, and the board's current actions and rules are returned.
                while (!GameDataCache.HasRulesAndActionsForGameMode(gameMode) && timeoutMs > 0)
                {
                    await Task.Delay(INTERVAL);
                    timeoutMs -= INTERVAL;
                }
            }
            return new GameDataCacheMessage
            {
                gameActions = board.GetAllActions(),
                gameRules = board.GetRules()
            };
        }
    }
}
