/*
 * Provides three interchangeable ways to fetch card definitions by ID. One is a server query that
 * deserializes JSON card data, one is a local loader that filters a bundled card data file, and
 * one is a mock that asks a mock client and polls a shared card cache. The static CardInfo facade
 * forwards to a server-backed CardInfoQueries, so Setup must run before GetCardDataAsync. Every
 * path returns a read-only collection of CardSource, except that the server path can return null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using MatchLogic;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedSDKUtils;
using ClientNetworking;
using Newtonsoft.Json;

namespace RainierClientSDK.source.CardInfo
{
    public static class CardInfo
    {
        private static CardInfoQueries helper;

        /// <summary>
        /// Replaces any earlier helper and always returns true.
        /// </summary>
        public static bool Setup(IServiceQuery serviceQuery)
        {
            helper = new CardInfoQueries(serviceQuery);
            return true;
        }

        public static async Task<ReadOnlyCollection<CardSource>> GetCardDataAsync(List<string> cardIds, System.Action<ErrorResponse> onError)
        {
            return await helper.GetCardDataAsync(cardIds, onError);
        }
    }

    public class CardInfoQueries : ICardInfoQueries
    {
        private readonly IServiceQuery serviceQuery;
        public CardInfoQueries(IServiceQuery serviceQuery)
        {
            this.serviceQuery = serviceQuery;
        }

        public async Task<ReadOnlyCollection<CardSource>> GetCardDataAsync(List<string> cardIDs, System.Action<ErrorResponse> onError)
        {
            var response = await serviceQuery.SelectQueryAsync<CardInfoContext, CardDataResponse>(new CardInfoContext("card-get-carddata")
            {
                cardIDs = cardIDs
            }, (ErrorResponse errorResponse) => { onError?.Invoke(errorResponse); });
            // A missing response or missing cardData gives null, not an empty collection; any
            // error has already been passed to onError by then.
            if (response?.cardData == null)
            {
                return null;
            }

            // cardData is a JSON string, parsed into the card list with the shared
            // DeserializeResolver settings.
            return new ReadOnlyCollection<CardSource>(JsonConvert.DeserializeObject<List<CardSource>>(response.cardData, DeserializeResolver.settings));
        }
    }

    public class LocalCardInfoQueries : ICardInfoQueries
    {
        private const string RelativeCardDataPath = "BuiltClient/Server/Resources/cardData.json";

        /// <summary>
        /// Last filtered result, reused only while the request matches _cachedCardList exactly.
        /// </summary>
        private ReadOnlyCollection<CardSource> _cachedCardSources;
        private List<string> _cachedCardList = new List<string>();

        public async Task<ReadOnlyCollection<CardSource>> GetCardDataAsync(List<string> cardIDs, System.Action<ErrorResponse> onError)
        {
            // Reloads when nothing is cached or when the IDs differ in content or order; for
            // example, asking for [a,b] and then [b,a] reloads the file.
            if (_cachedCardSources == null || !_cachedCardList.SequenceEqual(cardIDs))
            {
                // Every cache miss reloads the whole card data file and keeps only the cards whose
                // cardSourceID is in cardIDs. Unknown IDs are dropped, and the output follows the
                // dictionary's order, not the order of cardIDs.
                var filteredCardSources = (await source.ContentLoader.ContentLoader.Load<CardData>(new source.ContentLoader.DataProviders.DataSourceContext(RelativeCardDataPath))).GetCardDictionary().Values
                                          .Where((cardSource) => { return cardIDs.Contains(cardSource.cardSourceID); });

                _cachedCardSources = new ReadOnlyCollection<CardSource>(filteredCardSources.ToList());
                // Copied so that later changes to the caller's list cannot affect the next
                // comparison.
                _cachedCardList = new List<string>(cardIDs);
            }

            return _cachedCardSources;
        }
    }

    public class MockCardInfoQueries : ICardInfoQueries
    {
        private const int INTERVAL = 200; // ms
        private const int MAX_DURATION = 10000; // ms

        /// <summary>
        /// This function will call to get the card information.
        /// </summary>
        /// <param name="cardIDs">List of cardIDs we want to request</param>
        public async Task<ReadOnlyCollection<CardSource>> GetCardDataAsync(List<string> cardIDs, System.Action<ErrorResponse> onError)
        {
            // 1. Check local cache
            var cachedCards = GetRequestedCardsFromCache(cardIDs);
            // A null slot means at least one ID is not cached yet, so the whole ID list is sent to
            // the server, not just the missing IDs.
            if (cachedCards.Contains(null))
            {
                int timeoutMs = MAX_DURATION; // max allowed to wait for the server
                int cacheSize = CardCache.GetCacheSize(); // get the size of the cache so we can see if it gets bigger

                // 2. Fetch from server
                ClientHandler.instance.MockClient.SendGameMessage(new ServerMessage(MessageType.CARD_QUERY, cardIDs, ClientHandler.instance.accountID, Guid.NewGuid().ToString(), MatchService._gameID, 0));

                // 3. Wait for the cache to resolve.
                while (CardCache.GetCacheSize() <= cacheSize && timeoutMs > 0)
                {
                    // Polls every 200 ms until the cache grows by at least one entry or 10000 ms
                    // run out, which allows at most 50 waits. Growth of a single card ends the
                    // wait even if other requested cards are still missing.
                    await Task.Delay(INTERVAL);
                    timeoutMs -= INTERVAL;
                }

                // 4. Get all cardIds
                cachedCards = GetRequestedCardsFromCache(cardIDs);

                // 5. Remove nulls
                cachedCards.RemoveAll(x => x is null);
            }

            // 6. Return
            return new ReadOnlyCollection<CardSource>(cachedCards);
        }

        // Synchronous call
        private List<CardSource> GetRequestedCardsFromCache(List<string> cardIDs)
        {
            List<CardSource> cachedCards = new List<CardSource>();

            foreach (var cardId in cardIDs)
            {
                // Adds null for an ID that is not cached, keeping one slot per requested ID in
                // request order so the caller can detect gaps.
                cachedCards.Add(CardCache.Get(cardId));
            }

            return cachedCards;
        }
    }
}
