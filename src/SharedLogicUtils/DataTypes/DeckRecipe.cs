using System.Collections.Generic;

namespace SharedLogicUtils.DataTypes
{
    // A predefined deck from the deck-definition documents (key "decks"); cards map card id -> copies.
    public class DeckRecipe
    {
        public string id;
        public string coinId;
        public string deckBoxId;
        public string sleeveId;
        public Dictionary<string, int> cards;
    }
}
