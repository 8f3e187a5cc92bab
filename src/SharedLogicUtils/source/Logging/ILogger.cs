/*
 * Logging sink; callers that omit the flag log under LogFlag.Info.
 */
namespace SharedLogicUtils.source.Logging
{
    public interface ILogger
    {
        void Log(string message, LogFlag flag = LogFlag.Info);
    }
}
