namespace SharedLogicUtils.source.DataTypes.ServerAnalytics
{
    // Where granted experience comes from.
    public enum ProgressionSource
    {
        /// <summary>
        /// As the first member it has value 0, so an unset ProgressionSource reads as EXPANSION.
        /// </summary>
        EXPANSION,
    }
}
