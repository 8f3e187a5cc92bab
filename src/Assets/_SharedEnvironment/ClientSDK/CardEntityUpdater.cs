/*
 * Applies one incoming card entity and its attached cards to the board and reports which cards are
 * new. It first notes whether the root card and each attached card are absent from the board. It
 * then sets the root entity and records previous positions for the cards that were absent.
 * Attached cards in the caller's match entity list are replaced by entity ID, so the caller sees
 * those changes in place.
 */
using System.Collections.Generic;
using System.Linq;
using MatchLogic;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class CardEntityUpdater
    {
        private readonly MatchBoard _boardState;
        private readonly CardEntity _cardEntity;
        private readonly bool _isPlayer1;
        private readonly string _matchId;
        private readonly List<MatchEntity> _matchEntities;

        public CardEntityUpdater(
            MatchBoard boardState,
            CardEntity cardEntity,
            bool isPlayer1,
            string matchId,
            List<MatchEntity> matchEntities)
        {
            _boardState = boardState;
            _cardEntity = cardEntity;
            _isPlayer1 = isPlayer1;
            _matchId = matchId;
            _matchEntities = matchEntities;
        }
        
        public CardEntityUpdateResult UpdateCardEntity()
        {
            var result = new CardEntityUpdateResult();
            
            // Absence is checked before SetRootEntities, so it reflects the board as it was before
            // this update.
            var isRootCardNew = _boardState.GetEntityByID(_cardEntity.entityID) == null;
            var isAttachedCardNew = new Dictionary<string, bool>();
            foreach (var attachedCard in _cardEntity.AllAttachedCards())
            {
                isAttachedCardNew[attachedCard.entityID] = _boardState.GetEntityByID(attachedCard.entityID) == null;
            }

            // When the board hands back a card from this call, that card is reported as newly
            // undefined.
            var card = _boardState.SetRootEntities(_cardEntity, _cardEntity.currentGamePos, _isPlayer1);
            if (card != null)
            {
                result.NewlyUndefinedCards.Add(card);
            }

            // Cards flagged isFromOriginalDeck report their current position as their previous
            // one; other new cards report their real previous position.
            if (isRootCardNew)
            {
                if (!_cardEntity.HasMetaData(MetaDataKey.isFromOriginalDeck))
                {
                    result.NewlyDefinedCardPreviousPositions.Add(_cardEntity.previousGamePos);
                }
                else
                {
                    result.NewlyDefinedCardPreviousPositions.Add(_cardEntity.currentGamePos);
                }
                
                new CardInfo(_cardEntity.entityID, _matchId, _cardEntity.isPlayer1 == _isPlayer1);
            }

            foreach (var attachedCard in _cardEntity.AllAttachedCards())
            {
                // Only the first entry with a matching ID is removed, then the attached card is
                // appended. A list holding one stale copy therefore ends with one fresh copy at
                // its end.
                var existingMatchEntity = _matchEntities.FirstOrDefault(x => x.entityID == attachedCard.entityID);
                if (existingMatchEntity != null)
                {
                    _matchEntities.Remove(existingMatchEntity);
                }
                
                _matchEntities.Add(attachedCard);
                
                // Reads the absence flag captured before the board was updated, keyed by entity
                // ID.
                if (isAttachedCardNew[attachedCard.entityID])
                {
                    result.NewlyDefinedCardPreviousPositions.Add(attachedCard.previousPos);
                    new CardInfo(attachedCard.entityID, _matchId, attachedCard.isPlayer1 == _isPlayer1);
                }
            }

            return result;
        }
    }
}
