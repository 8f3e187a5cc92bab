namespace SharedLogicUtils.DataTypes
{
    // 0 and 1 are the real looks: a random look is picked as (AvatarLookType)(n % 2).
    public enum AvatarLookType
    {
        MALE,
        FEMALE,
        Unknown,
    }
}
