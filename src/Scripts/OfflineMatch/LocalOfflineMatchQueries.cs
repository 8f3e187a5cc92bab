/*
 * Offline match queries for local play, where every AI customization request throws
 * NotSupportedException.
 */
using System;
using System.Threading.Tasks;
using RainierClientSDK;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedSDKUtils;
using MatchLogic;

namespace RainierClientSDK.source.OfflineMatch
{
    public class LocalOfflineMatchQueries : IOfflineMatchQueries
    {
        public async Task<PlayerSettings> GetAICustomizations(GameMode gameMode, Action<ErrorResponse> onError)
        {
            throw new NotSupportedException();
        }
    }
}
