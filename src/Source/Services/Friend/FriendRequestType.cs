/*
 * Direction of a friend request: none, incoming or outgoing.
 */
namespace RainierClientSDK.source.Friend {
    public enum FriendRequestType {
        None,
        Incoming,
        Outgoing,
    }
}
