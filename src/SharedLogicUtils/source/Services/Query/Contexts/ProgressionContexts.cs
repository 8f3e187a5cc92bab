/*
 * Query contexts for prestige, season rank and gift queries, each built on RainierContext's query
 * constructor. Only SeasonRankContext's second constructor and GiftContext set a field of their
 * own, and GiftContext takes the gift before the query, the reverse of the base order.
 */
namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class PrestigeContext : RainierContext
    {
        public PrestigeContext(string query) : base(query)
        {
        }
    }

    public class SeasonRankContext : RainierContext
    {
        public uint season;
        // comma-joined config ids the server needs to grant the rewards
        public string meta;

        public SeasonRankContext(string query) : base(query)
        {
        }

        public SeasonRankContext(string query, uint season) : base(query)
        {
            this.season = season;
        }
    }

    public class GiftContext : RainierContext
    {
        public string gift;

        public GiftContext(string gift, string query) : base(query)
        {
            this.gift = gift;
        }
    }
}
