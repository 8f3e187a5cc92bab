/*
 * Fetches the rules and actions for a board from the service. A "game-get-gamedata" select query
 * carries the board, and the JSON string in the response's gameData is deserialized into a
 * GameDataCacheMessage. Errors go to onError and produce a null result.
 */
using System;
using System.Threading.Tasks;
using MatchLogic;
using Newtonsoft.Json;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;

namespace RainierClientSDK.source.Game
{
    public class GameQueries : IGameDataQueries
    {
        private readonly IServiceQuery serviceQuery;

        public GameQueries(IServiceQuery serviceQuery)
        {
            this.serviceQuery = serviceQuery;
        }

        /// <summary>
        /// Gets the game data message from the service.
        /// </summary>
        /// <returns>GameDataCacheMessage from cache.</returns>
        /// <param name="board">The board for the game mode.</param>
        /// <param name="onError">OnError.</param>
        public async Task<GameDataCacheMessage> GetGameDataAsync(BoardEntity board, Action<ErrorResponse> onError)
        {
            var response = await serviceQuery.SelectQueryAsync<GameContext, GameDataResponse>(
                new GameContext(query: "game-get-gamedata")
                {
                    board = board
                },
                (errorResponse) =>
                {
                    onError?.Invoke(errorResponse);
                });

            // Any error reported here ends the call with null, so deserialization only runs on a
            // response that passed the check.
            if (QueryUtils.CheckHasErrors(response, onError))
            {
                return null;
            }

            // gameData arrives as a JSON string rather than as an object, so it is parsed here
            // with DeserializeResolver.settings.
            return JsonConvert.DeserializeObject<GameDataCacheMessage>(response.gameData,DeserializeResolver.settings);
        }
    }
}
