namespace SharedLogicUtils.source.Logging
{
    // Every flag the SDK's files use; INFO/WARNING/ERROR are other spellings of Info/Warning/Error.
    public enum LogFlag
    {
        Info,
        INFO = Info,
        Warning,
        WARNING = Warning,
        Error,
        ERROR = Error,
        PERFORMANCE,
        Production,
        SDK,
        PublicAPI,
        Config,
        CardQuery,
        ClientRainier,
        CollectionsChanged,
        ErrorReporting,
        NetworkActivity,
        RainierCoreFeatures,
        RainierDebug,
        RainierErrors,
        RainierWarnings,
        ServerService,
    }
}
