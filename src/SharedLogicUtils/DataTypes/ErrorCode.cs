namespace SharedLogicUtils.DataTypes
{
    // Codes of the shared config and inventory helpers, passed as the int errorCode of ErrorResponseUtils.GetErrorResponse.
    public static class ErrorCode
    {
        public const int DocumentNotFound = 46001;
        public const int KeyNotFound = 46002;
        public const int ParsingError = 46003;
        public const int JsonRoot = 46004;
        public const int IntegrityCheckFailed = 46005;
        public const int UnknownCurrency = 46006;
    }
}
