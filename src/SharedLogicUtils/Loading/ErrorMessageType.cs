namespace SharedLogicUtils.Loading
{
    // Error codes of the platform config loader (passed as (int)).
    public enum ErrorMessageType
    {
        ConfigServiceNoDocs = 44010,
        ConfigServiceCacheMismatch = 44011,
        ConfigServiceFailure = 44012,
        CardDataError = 44013,
    }
}
