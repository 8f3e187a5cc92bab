// Stand-in for the platform client library (ClientNetworking): friend, friend request and block models.
using System.Collections.Generic;
using ClientNetworking.Models.Profile;

namespace ClientNetworking.Models.Friend
{
    public class FriendInfo
    {
        public string friendAccountId;
        public string friendScreenName;
        public bool isOnline;
        public SignedAccountId signedAccountId;
        public List<ProfileKeyValue> friendProfileData;
    }

    public class GetAllFriendsResponse
    {
        public List<FriendInfo> friendInfos;
    }

    public class FriendRequestInfo
    {
        public string friendAccountId;
        public string friendScreenName;
        public List<ProfileKeyValue> friendProfileData;
    }

    public class GetAllFriendRequestsResponse
    {
        public List<FriendRequestInfo> incomingFriendRequests;
        public List<FriendRequestInfo> outgoingFriendRequests;
    }

    public class BlockedInfo
    {
        public string blockedAccountId;
        public string blockedScreenName;
    }

    public class GetAllBlockedResponse
    {
        public List<BlockedInfo> blockedInfos;
    }

    public class FriendOperationResponse
    {
        public string message;
    }

    public class RemoveFriendResponse
    {
    }

    public class UnblockUserResponse
    {
    }

    public class FriendRequestReceivedNotification
    {
        public string ptcsAccountId;
        public string screenName;
        public SignedAccountId signedAccountId;
    }

    public class FriendRequestAcceptedNotification
    {
        public string ptcsAccountId;
        public string screenName;
        public SignedAccountId signedAccountId;
    }

    public class FriendRequestRejectedNotification
    {
        public string ptcsAccountId;
    }

    public class FriendRemovedNotification
    {
        public string ptcsAccountId;
    }

    // ptcsAccountId and accountId both name the friend (callers of two versions read one or the other).
    public class FriendOnlineStatusNotification
    {
        public string ptcsAccountId;
        public string accountId;
        public bool online;
    }
}
