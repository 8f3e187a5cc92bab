// Stand-in for the platform client library (ClientNetworking): inbox message info.
using System.Collections.Generic;

namespace ClientNetworking.Models.Inbox
{
    public class InboxMessageInfo
    {
        public string messageId;
        public Dictionary<string, string> data;
    }
}
