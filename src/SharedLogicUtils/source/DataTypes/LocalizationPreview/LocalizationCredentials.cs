namespace SharedLogicUtils.source.DataTypes.LocalizationPreview
{
    // Credentials of the localization preview service (LocalizationDebugQuery answers that none are available).
    public class LocalizationCredentials
    {
    }
}
