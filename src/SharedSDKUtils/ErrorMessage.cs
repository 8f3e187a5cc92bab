/*
 * A plain error code and message pair whose ToString reads "ErrorMessage <code>: <message>", e.g.
 * "ErrorMessage 5: bad deck"; the nested enum's values count up from Unknown = 0.
 */
namespace SharedSDKUtils
{
    public class ErrorMessage
    {
        public enum ErrorMessageType
        {
            Unknown,
            InvalidParameters,
            NotFound,
            InvalidDuplicateFound,
            FailedToGetInventory,
        }

        public int errorCode;
        public string message;

        public override string ToString()
        {
            return $"ErrorMessage {errorCode}: {message}";
        }
    }
}
