/*
 * A service error code and message, printed by ToString as "[code] message".
 */
namespace SharedLogicUtils.DataTypes
{
    public class ServiceError
    {
        public int code;
        public string message;

        public override string ToString()
        {
            return $"[{code}] {message}";
        }
    }
}
