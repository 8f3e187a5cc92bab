/*
 * Groups four setup strings (service group, client version, user-agent version and comment) into
 * an immutable value; the constructor copies them in as given, without validation.
 */
namespace RainierClientSDK
{
    /// <summary>
    /// default(ClientSetupContext) leaves all four fields null.
    /// </summary>
    public readonly struct ClientSetupContext
    {
        public readonly string serviceGroup;
        public readonly string clientVersion;
        public readonly string userAgentVersion;
        public readonly string userAgentComment;

        public ClientSetupContext(
            string serviceGroup,
            string clientVersion,
            string userAgentVersion,
            string userAgentComment)
        {
            this.serviceGroup      = serviceGroup;
            this.clientVersion     = clientVersion;
            this.userAgentVersion  = userAgentVersion;
            this.userAgentComment  = userAgentComment;
        }
    }
}
