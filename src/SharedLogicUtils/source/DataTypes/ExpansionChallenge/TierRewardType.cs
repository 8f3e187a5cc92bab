namespace SharedLogicUtils.source.DataTypes.ExpansionChallenge
{
    // The reward track of a tier: the free one, or the one the challenge pass unlocks.
    public enum TierRewardType
    {
        FREE,
        PASS,
    }
}
