namespace RainierClientSDK.source.Inbox
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using RainierClientSDK.source.Inbox.DataTypes;

    using SharedLogicUtils.DataTypes;
    using SharedLogicUtils.source.Services.Query.Responses;

    using MessageInfo = ClientNetworking.Models.Inbox.InboxMessageInfo;

    /// <summary>
    /// Static facade: every call goes through the single service given to Setup, so the last Setup
    /// applies to all callers.
    /// </summary>
    public class Inbox
    {
        private static IInboxService _inboxService;

        /// <summary>
        /// Must run first; until then the message methods return an UNINITIALIZED response.
        /// </summary>
        public static void Setup(IInboxService inboxService)
        {
            _inboxService = inboxService;
            if (_inboxService == null)
            {
                throw new ArgumentNullException("The parameter passed to Setup must not be null.");
            }
        }

        /// <summary>
        /// Fetches the latest inbox messages since pagination key.
        /// WARNING: Will fetch and parse all messages on the server, following every pagination key.
        /// </summary>
        public static async Task<InboxResponse> LatestInboxMessagesAsync(string paginationKey, Action<ClientNetworking.Models.ErrorResponse> onError = null)
        {
            InboxResponse result = null;
            if (_inboxService != null)
            {
                result = await _inboxService.LatestInboxMessagesAsync(paginationKey);
                if (result != null)
                {
                    // onError only fires when the service reported an error; the response is
                    // returned either way.
                    if (result.errorResponse != null && onError != null)
                        onError(result.errorResponse);

                    // Follows the key recursively, one awaited request per page, and appends each
                    // later page's data to this result. An error on a page does not stop the walk.
                    // The recursive call never returns null, because it falls back to the
                    // UNINITIALIZED response.
                    var nextPaginationKey = result.GetPaginationKey();
                    if (!string.IsNullOrEmpty(nextPaginationKey))
                    {
                        var additionalMessages = await Inbox.LatestInboxMessagesAsync(nextPaginationKey, onError);
                        result.AddInboxData(additionalMessages.GetInboxData());
                    }
                }
            }

            // Reached both when Setup never ran and when the service returned null.
            if (result == null)
            {
                result = new InboxResponse(ResponseType.GET_LATEST_MESSAGES)
                {
                    status = Status.UNINITIALIZED,
                    message = "Inbox was not Setup with an instance of the Inbox Service."
                };
            }

            return result;
        }
        /// <summary>
        /// Fetch an inbox message by ID.
        /// </summary>
        public static async Task<InboxResponse> GetInboxMessageById(string messageId, Action<ClientNetworking.Models.ErrorResponse> onError = null)
        {
            InboxResponse result = null;
            if (_inboxService != null)
            {
                result = await _inboxService.GetInboxMessageAsync(messageId);
                if (result != null)
                {
                    if (result.errorResponse != null && onError != null)
                        onError(result.errorResponse);
                }
            }

            if (result == null)
            {
                result = new InboxResponse(ResponseType.GET_MESSAGE)
                {
                    status = Status.UNINITIALIZED,
                    message = "Inbox was not Setup with an instance of the Inbox Service."
                };
            }

            return result;
        }

        /// <summary>
        /// Communicates to PM Server that the client has received an inbox message.
        /// </summary>
        public static async Task<InboxResponse> MarkMessageRecieved(string messageId, Action<ClientNetworking.Models.ErrorResponse> onError = null)
        {
            InboxResponse result = null;
            if (_inboxService != null)
            {
                result = await _inboxService.MarkReceivedAsync(messageId);
                if (result != null)
                {
                    if (result.errorResponse != null && onError != null)
                        onError(result.errorResponse);
                }
            }

            if (result == null)
            {
                result = new InboxResponse(ResponseType.MARK_RECEIVED)
                {
                    status = Status.UNINITIALIZED,
                    message = "Inbox was not Setup with an instance of the Inbox Service."
                };
            }

            return result;
        }

        /// <summary>
        /// Communicates to PM Server that the client has seen a message,
        /// presumably rendering a message visibly using their local clock,
        /// though it's not necessary to communicate with the human user that they
        /// have seen the message.
        /// </summary>
        public static async Task<InboxResponse> MarkMessageSeen(string messageId, Action<ClientNetworking.Models.ErrorResponse> onError = null)
        {
            InboxResponse result = null;
            if (_inboxService != null)
            {
                result = await _inboxService.MarkSeenAsync(messageId);
                if (result != null)
                {
                    if (result.errorResponse != null && onError != null)
                        onError(result.errorResponse);
                }
            }

            if (result == null)
            {
                result = new InboxResponse(ResponseType.MARK_SEEN)
                {
                    status = Status.UNINITIALIZED,
                    message = "Inbox was not Setup with an instance of the Inbox Service."
                };
            }

            return result;
        }

        /// <summary>
        /// Claims rewards from inbox, described by the 'action' entry of the inbox message's data.
        /// The message ID is sent with the metadata of that action, or an empty string if there is none.
        /// </summary>
        public static async Task<InboxServiceResponse> ClaimInboxRewards(MessageInfo inboxMessageInfo, Action<ErrorResponse> onError = null)
        {
            // Always holds exactly one entry keyed by the message ID, so the ID must not be null.
            var rewardsByMessageIds = new Dictionary<string, string>();
            SharedLogicUtils.source.DataTypes.Inbox.InboxDataPayloadAction actionPayload = null;
            string actionJson;
            if (inboxMessageInfo.data != null && inboxMessageInfo.data.TryGetValue("action", out actionJson))
            {
                // Malformed action JSON is written to the console and treated like a missing
                // action, so the claim is still sent with an empty string.
                try
                {
                    actionPayload = Newtonsoft.Json.JsonConvert.DeserializeObject<SharedLogicUtils.source.DataTypes.Inbox.InboxDataPayloadAction>(actionJson);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
            if (actionPayload != null)
            {
                rewardsByMessageIds[inboxMessageInfo.messageId] = actionPayload.metadata;
            }
            else
            {
                rewardsByMessageIds[inboxMessageInfo.messageId] = "";
            }

            return await _inboxService.ClaimInboxRewards(rewardsByMessageIds, onError);
        }

        /// <summary>
        /// Claims rewards from inbox for every message in the argument container.
        /// </summary>
        public static async Task<InboxServiceResponse> ClaimInboxRewards(Dictionary<string, string> rewardsByMessageIds, Action<ErrorResponse> onError = null)
        {
            // Each key is a message ID and each value is the metadata sent with it.
            return await _inboxService.ClaimInboxRewards(rewardsByMessageIds, onError);
        }
    }
}
