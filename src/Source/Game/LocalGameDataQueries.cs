/*
 * Builds game data from a JSON file loaded through ContentLoader instead of the service, and
 * caches one message for the most recently requested game mode. Rules and actions for the board's
 * mode are appended after those registered under GameMode.local_pvp. The file is reloaded only
 * when the mode changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MatchLogic;
using RainierClientSDK.source.ContentLoader;
using RainierClientSDK.source.ContentLoader.DataProviders;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;

namespace RainierClientSDK.source.Game
{
    public class LocalGameDataQueries : IGameDataQueries
    {
        /// <summary>
        /// Relative path handed to DataSourceContext; ContentLoader decides how it is resolved.
        /// </summary>
        private const string RelativeGameDataPath = "BuiltClient/Server/Resources/gameData.json";
        private GameMode _cachedGameMode;
        private GameDataCacheMessage _cachedGameDataCacheMessage;
        
        /// <summary>
        /// Loads game logic data from a JSON file.
        /// </summary>
        /// <returns>GameDataCacheMessage from cache.</returns>
        /// <param name="board">The board for the game mode.</param>
        /// <param name="onError">OnError.</param>
        public async Task<GameDataCacheMessage> GetGameDataAsync(BoardEntity board, Action<ErrorResponse> onError)
        {
            // The file is reloaded on first use or when the mode differs from the cached one. Only
            // one mode is held, so asking for mode A, then B, then A reads the file three times.
            if (_cachedGameDataCacheMessage == null || _cachedGameMode != board.gameMode)
            {
                var gameData = await ContentLoader.ContentLoader.Load<MatchLogic.GameData>(new DataSourceContext(RelativeGameDataPath));
                List<GameRule> rules = new List<GameRule>();
            
                // local_pvp entries go first, so the mode-specific rules follow them in the list.
                // A mode that is missing from the dictionary adds nothing.
                if (gameData.GetRules().TryGetValue(GameMode.local_pvp, out var localRules))
                {
                    rules.AddRange(localRules);
                }
                if (gameData.GetRules().TryGetValue(board.gameMode, out var ruleSets))
                {
                    rules.AddRange(ruleSets);
                }
                
                List<MatchAction> actions = new List<MatchAction>();
                if (gameData.GetActions().TryGetValue(GameMode.local_pvp, out var localActions))
                {
                    actions.AddRange(localActions);
                }
                if (gameData.GetActions().TryGetValue(board.gameMode, out var gameActions))
                {
                    actions.AddRange(gameActions);
                }

                _cachedGameDataCacheMessage = new GameDataCacheMessage
                {
                    gameRules = rules,
                    gameActions = actions
                };
                _cachedGameMode = board.gameMode;
            }

            return _cachedGameDataCacheMessage;
        }
    }
}
