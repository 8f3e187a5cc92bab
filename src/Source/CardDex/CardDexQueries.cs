/*
 * Reads and updates the player's card dex state in two ways: the networking client for the entry
 * table and the viewed flags, and the service query layer for status, completed-set interaction
 * and last-access time. The two read methods report failures through onError and return an empty
 * result instead of null. The three write methods start their request and return at once without
 * waiting for it, so callers get no result. A static host also keeps one research mission progress
 * service instance for later retrieval.
 */
using System;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Inventory;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using SharedLogicUtils.source.CardDex;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.source.Utils;
using System.Collections.Generic;
using LANNOLIX.Features.CardDex.ResearchMissions;

namespace RainierClientSDK.source.CardDex
{
    public class CardDexQueries : ICardDexQueries
    {

        private readonly IServiceQuery _serviceQuery;
        private readonly IClient _client;

        public CardDexQueries(IClient client, IServiceQuery serviceQuery)
        {
            _client = client;
            _serviceQuery = serviceQuery;
        }

        public async Task<Dictionary<string, CardDexEntry>> GetCardDexEntriesAsync(Action<ErrorResponse> onError)
        {
            Dictionary<string, CardDexEntry> cardDexEntries = null;
            // cardDexEntries stays null if the error handler runs or if neither handler fires, and
            // the final ?? turns that into an empty dictionary.
            await _client.GetCardDexDataAsync((_, cardDexResponse) =>
            {
                cardDexEntries = cardDexResponse.CardIdToDataDictionary;
            }, (IClient _, System.Net.Http.HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
            {
                // Wraps the formatted HTTP response and the converted client error into one shared
                // ErrorResponse with this method's fixed code.
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42081, 
                    "GetCardDexEntriesAsync failed to get card dex entries\n" + LogFormat.FormatHttpResponse(response), error.ToShared()));
            });
            return cardDexEntries ?? new Dictionary<string, CardDexEntry>();
        }

        public async Task<CardDexStatusResponse> GetCardDexStatusAsync(Action<ErrorResponse> onError)
        {
            var result = await _serviceQuery.SelectQueryAsync<RainierContext, CardDexStatusResponse>(
                new RainierContext("get-card-dex-status", RainierContext.RainierContextType.CardDexStatus),
                (ErrorResponse errorResponse) => { onError?.Invoke(errorResponse); }
            );

            // When CheckHasErrors finds errors, it passes them to onError, and this method returns
            // an empty status object instead of the failed result.
            if (QueryUtils.CheckHasErrors(result, onError))
            {
                return new CardDexStatusResponse();
            }
            
            return result;
        }

        public void MarkClassificationCompletedAsSeenForSet(string setId, CardDexClassification classification)
        {
            // The query starts as soon as SelectQueryAsync is called; Task.Run only wraps the
            // created task and is not awaited, so this method returns before the server answers.
            var classificationCompleteTask = _serviceQuery.SelectQueryAsync<CardDexCompletedContext, RainierResponse>(
                new CardDexCompletedContext("has-interacted-with-completed-expansion")
                {
                    SetId = setId,
                    ClassificationToUpdateHasInteracted = classification,
                }
            );
          Task.Run(()=>classificationCompleteTask);
        }
        
        public void MarkCardDexEntriesAsViewed(List<string> cardIds)
        {
            var cardsViewedRequest = new CardDexViewedRequest() { CardIds = cardIds };      
            // The request is already running once created, and the method returns without waiting
            // for it or reading its result.
            var viewedCardDexEntriesTask = _client.SetCardDexViewedAsync(cardsViewedRequest); 
            Task.Run(()=>viewedCardDexEntriesTask);
        }

        public void SetCardDexAccessedTimestamp(long timestamp)
        {
            var lastAccessedRequest = new CardDexLastAccessedContext("update-last-accessed-timestamp")
            {
                LastAccessedUnixMs = timestamp,
            };

            // Same pattern: the timestamp update starts immediately and nothing waits on it.
            var lastAccessTask = _serviceQuery.SelectQueryAsync<CardDexLastAccessedContext, RainierResponse>(lastAccessedRequest);
            Task.Run(()=>lastAccessTask);
        }
    }

    public static class ResearchMissionsServiceHost
    {
        /// <summary>
        /// Null until Host runs; a later Host call replaces the instance, and only code inside this
        /// assembly can call Host.
        /// </summary>
        public static IResearchMissionProgressService HostedService { get; private set; }

        internal static void Host(IResearchMissionProgressService hostedService)
        {
            HostedService = hostedService;
        }
    }
}
