/*
 * Swaps in updated card sources sent by the server during a match and refreshes the client-side
 * card and player objects that depend on them. It plugs client steps into
 * CardDataReloaderBase<ICardInfo>: the card cache is emptied and refilled from the reload context,
 * each cached ICardInfo whose cardSourceID has an updated source is paired with that source, and
 * each paired card runs UpdateCard after the base entity update. The board-state step saves
 * nothing; it only re-applies the MatchInfo to every player info. All five collaborators come in
 * through the constructor and are never replaced.
 */
using System.Collections.Generic;
using MatchLogic;
using MatchLogic.Utils;
using MatchLogic.source.MatchLogic.Utils;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class ClientCardDataReloader : CardDataReloaderBase<ICardInfo>
    {
        private readonly ICardCache _cardCache;
        private readonly ICardInfoRetriever _cardInfoRetriever;
        private readonly MatchInfo _matchInfo;
        private readonly IPlayerInfoRetriever _playerInfoRetriever;
        private readonly ReloadCardDataContext _reloadCardDataContext;

        public ClientCardDataReloader(ICardCache cardCache,
            MatchInfo matchInfo,
            ICardInfoRetriever cardInfoRetriever,
            IPlayerInfoRetriever playerInfoRetriever,
            ReloadCardDataContext reloadCardDataContext)
        {
            _cardCache = cardCache;
            _cardInfoRetriever = cardInfoRetriever;
            _playerInfoRetriever = playerInfoRetriever;
            _reloadCardDataContext = reloadCardDataContext;
            _matchInfo = matchInfo;
        }

        /// <summary>
        /// Clearing first means sources left out of the update do not stay cached. The cache's own
        /// dictionary is returned, not a copy built here.
        /// </summary>
        protected override IReadOnlyDictionary<string, CardSource> UpdateCachedCardSources()
        {
            _cardCache.Clear();
            _cardCache.CacheCards(_reloadCardDataContext.UpdatedCardSources);
            return _cardCache.CachedCards;
        }

        protected override void UpdateCachedCardEntityState(MatchBoard matchBoard,
            ICardInfo cardEntityToUpdate,
            CardSource updatedCardSource)
        {
            // The base update runs first, so UpdateCard runs on an entity whose state has already
            // been changed.
            base.UpdateCachedCardEntityState(matchBoard, cardEntityToUpdate, updatedCardSource);
            cardEntityToUpdate.UpdateCard();
        }

        protected override bool UpdateAndSaveNewBoardState(MatchBoard matchBoard,
            IEnumerable<CardSource> updatedCardSourcesForBoard)
        {
            // We always need to update the player info because the matchtime is updated server side but we don't get it with our other updates
            var allPlayerInfos = _playerInfoRetriever.GetAllPlayerInfos();
            foreach (var playerInfo in allPlayerInfos)
            {
                playerInfo.Update(_matchInfo);
            }

            // Returns true whatever the board or sources hold; neither parameter is read.
            return true;
        }

        /// <summary>
        /// matchBoard is not read; every card info from the retriever is considered. Example:
        /// cached cards with source IDs A, B and C and updated sources A and D give one entry, the
        /// A card mapped to updated A. D has no cached card and is dropped.
        /// </summary>
        protected override IReadOnlyDictionary<ICardInfo, CardSource>
            GetCardEntitiesToUpdateForMatchBoard(MatchBoard matchBoard,
                IReadOnlyDictionary<string, CardSource> updatedCardSources)
        {
            var cardEntitiesToUpdate = new Dictionary<ICardInfo, CardSource>();

            var allCachedCardEntities = _cardInfoRetriever.GetAllCardInfos();
            foreach (var cachedCardEntity in allCachedCardEntities)
            {
                // Cards that share a source ID each get their own entry mapped to the same
                // CardSource.
                if (updatedCardSources.ContainsKey(cachedCardEntity.cardSourceID))
                {
                    cardEntitiesToUpdate[cachedCardEntity] =
                        updatedCardSources[cachedCardEntity.cardSourceID];
                }
            }

            return cardEntitiesToUpdate;
        }
    }
}
