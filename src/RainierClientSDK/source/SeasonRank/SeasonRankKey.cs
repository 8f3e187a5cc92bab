namespace RainierClientSDK.source.SeasonRank
{
    // The "season-rank" entry of a player's profile data.
    public class SeasonRankKey
    {
        public uint exp;
    }
}
