namespace SharedLogicUtils.source.Logging.Implementations
{
    // The logger for callers that want no log output.
    public class NullLogger : ILogger
    {
        public void Log(string message, LogFlag flag = LogFlag.Info)
        {
        }
    }
}
