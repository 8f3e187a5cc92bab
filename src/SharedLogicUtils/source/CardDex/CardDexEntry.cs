namespace SharedLogicUtils.source.CardDex
{
    // A collected card's card dex record (the value of the platform's card dex data, keyed by card id).
    public class CardDexEntry
    {
        // set when the player has looked at the entry (MarkCardDexEntriesAsViewed)
        public bool viewed;
    }
}
