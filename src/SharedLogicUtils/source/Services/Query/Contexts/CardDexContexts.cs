/*
 * Contexts for two card dex queries, each passing its query string to RainierContext: one names a
 * set and a classification, the other carries an access time in Unix milliseconds.
 */
using SharedLogicUtils.source.CardDex;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class CardDexCompletedContext : RainierContext
    {
        public string SetId;
        public CardDexClassification ClassificationToUpdateHasInteracted;

        public CardDexCompletedContext(string query) : base(query)
        {
        }
    }

    public class CardDexLastAccessedContext : RainierContext
    {
        public long LastAccessedUnixMs;

        public CardDexLastAccessedContext(string query) : base(query)
        {
        }
    }
}
