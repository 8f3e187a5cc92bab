namespace SharedLogicUtils.source.DataTypes.ExpansionChallenge
{
    // The reward track of a tier.
    public enum TierRewardType
    {
        FREE,
    }
}
