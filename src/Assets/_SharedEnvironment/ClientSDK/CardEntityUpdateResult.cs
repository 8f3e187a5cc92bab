/*
 * Holds two lists that a card update fills: board positions for newly defined cards and card
 * entities that became undefined. Both are created empty in the constructor and cannot be
 * reassigned.
 */
using System.Collections.Generic;
using MatchLogic;

namespace RainierClientSDK
{
    public class CardEntityUpdateResult
    {
        public CardEntityUpdateResult()
        {
            NewlyDefinedCardPreviousPositions = new List<BoardPos>();
            NewlyUndefinedCards = new List<CardEntity>();
        }

        public List<BoardPos> NewlyDefinedCardPreviousPositions { get; }
        public List<CardEntity> NewlyUndefinedCards { get; }
    }
}
