namespace SharedLogicUtils.source.DataTypes.Analytics
{
    // What a grant or spend belongs to, for the services' analytics; "none" is another spelling of None.
    public enum ActionGroupType
    {
        None,
        none = None,
        ACCOUNT,
        EXPANSION_CHALLENGE_REWARD,
        SEASONAL_STARTER_GIFT,
    }
}
