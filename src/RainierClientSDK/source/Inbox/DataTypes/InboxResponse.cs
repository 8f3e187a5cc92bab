/*
 * Holds the result of one inbox operation: its type, status, message, error, paging key and
 * message list.
 */
using System.Collections.Generic;
using ClientNetworking.Models.Inbox;

namespace RainierClientSDK.source.Inbox.DataTypes
{
    // Filled in by the IInboxService for one inbox operation.
    public class InboxResponse
    {
        /// <summary>
        /// Readonly and set in the constructor, so a response's operation never changes.
        /// </summary>
        public readonly ResponseType type;
        public Status status;
        public string message;
        public ClientNetworking.Models.ErrorResponse errorResponse;
        public string paginationKey;
        /// <summary>
        /// Starts empty, and AddInboxData appends across calls; for example, two pages of 20 give
        /// 40 messages.
        /// </summary>
        public List<InboxMessageInfo> messages = new List<InboxMessageInfo>();

        public InboxResponse(ResponseType type)
        {
            this.type = type;
        }

        public string GetPaginationKey()
        {
            return paginationKey;
        }

        public List<InboxMessageInfo> GetInboxData()
        {
            return messages;
        }

        public void AddInboxData(List<InboxMessageInfo> inboxData)
        {
            messages.AddRange(inboxData);
        }
    }
}
