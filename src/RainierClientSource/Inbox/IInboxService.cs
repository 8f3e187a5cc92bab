/*
 * Declares the asynchronous inbox operations a backend supplies: reading messages from a
 * pagination key, fetching one message, marking it received or seen, and claiming rewards.
 */
namespace RainierClientSDK.source.Inbox
{
    using System.Collections.Generic;

    using System.Threading.Tasks;
    using RainierClientSDK.source.Inbox.DataTypes;

    using SharedLogicUtils.DataTypes;
    using SharedLogicUtils.source.DataTypes;
    using SharedLogicUtils.source.Services.Query.Responses;
    using Newtonsoft.Json;

    public interface IInboxService
    {
        Task<InboxResponse> LatestInboxMessagesAsync(string paginationKey);
        Task<InboxResponse> GetInboxMessageAsync(string messageId);
        Task<InboxResponse> MarkReceivedAsync(string messageId);
        Task<InboxResponse> MarkSeenAsync(string messageId);
        /// <summary>
        /// Reward strings are keyed by message ID; onError and isVerbose are optional.
        /// </summary>
        Task<InboxServiceResponse> ClaimInboxRewards(Dictionary<string, string> rewardsByMessageIds, System.Action<ErrorResponse> onError = null, bool isVerbose = false);

    }
}
