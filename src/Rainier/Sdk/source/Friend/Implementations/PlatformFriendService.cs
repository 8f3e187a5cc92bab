/*
 * Keeps local caches of friends, incoming and outgoing friend requests, and blocked users, all
 * keyed by account id, and keeps them in step with a platform client. Two paths feed the caches.
 * Push notifications arrive through handlers that Setup subscribes and TearDown removes; each
 * handler updates a cache and then raises a matching event. Async calls send a request, let
 * success or error callbacks set local flags or fill caches, and then adjust the caches from those
 * flags once the call has finished. Every cache write takes one static lock that all instances
 * share. The stored token is sent with each request and can be replaced through SetAuthToken.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Friend;
using ClientNetworking.Models.Profile;
using MatchLogic;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using InventoryServiceUtils = RainierClientSDK.source.Utils.InventoryServiceUtils;

namespace RainierClientSDK.source.Friend.Implementations
{
    /// <summary>
    /// Implementation of FriendService utilizing the Platform Service API
    /// </summary>
    public class PlatformFriendService : IFriendService
    {
        //Static lock object for all thread safe operations
        private static readonly object CacheLock = new object();

        //Client used to access the platform service
        private readonly IClient client;

        //Auth user's ptcs token
        private string externalToken;

        //Blocked friend list cache
        private readonly Dictionary<string, FriendInfo> blockedFriendsCache = new Dictionary<string, FriendInfo>();
        /// <summary>
        /// These properties return the live dictionaries through a read-only interface, not copies,
        /// so later cache updates show through them.
        /// </summary>
        public IReadOnlyDictionary<string, FriendInfo> blockedFriends => blockedFriendsCache;

        //Friend list cache
        private readonly Dictionary<string, FriendInfo> friendsCache = new Dictionary<string, FriendInfo>();
        public IReadOnlyDictionary<string, FriendInfo> friends => friendsCache;

        //Friend request list cache
        private readonly Dictionary<string, FriendInfo> requestsCache = new Dictionary<string, FriendInfo>();
        public IReadOnlyDictionary<string, FriendInfo> requests => requestsCache;

        //Notifications sent over WS
        public event EventHandler<FriendOnlineStatusNotification> FriendOnlineStatusChanged;

        /// <summary>
        /// Each of these is raised after the cache change it reports and outside the lock, so
        /// handlers can call back into this service.
        /// </summary>
        public event EventHandler<FriendRequestReceivedNotification> FriendRequestReceived;
        public event EventHandler<FriendRequestAcceptedNotification> FriendRequestAccepted;
        public event EventHandler<FriendRequestRejectedNotification> FriendRequestRejected;
        /// <summary>
        /// Raised when the whole friends list is replaced, and when a push notification removes a
        /// friend who was in the cache.
        /// </summary>
        public event Action FriendsCacheUpdated;

        /// <summary>
        /// Stores the client and token only; no notifications are handled until Setup subscribes
        /// the handlers.
        /// </summary>
        public PlatformFriendService(IClient client, string ptcsToken)
        {
            this.client = client;
            externalToken = ptcsToken;
        }

        /// <summary>
        /// Each call adds another subscription, so calling this twice without TearDown makes every
        /// handler run twice per notification.
        /// </summary>
        public void Setup()
        {
            //Friend Change Status
            client.OnFriendOnlineStatus += _CacheStatusAndBroadcastStatusChangedEvent;

            //Friend request received
            client.OnFriendRequestReceived += _CacheFriendRequestAndBroadcastRequestReceivedEvent;

            //Friend request accepted
            client.OnFriendRequestAccepted += _CacheNewFriendAndBroadcastRequestAcceptedEvent;

            //Friend list was updated
            client.OnGetAllFriendsResponse += _UpdateFriendsCache;

            //Friend was removed
            client.OnFriendRemoved += _RemoveCachedFriendAndBroadcastCacheUpdatedEvent;

            //Friend request rejected
            client.OnFriendRequestRejected += _RemoveCachedRequestAndBroadcastRequestRejectedEvent;
        }

        /// <summary>
        /// Removes exactly the six handlers that Setup adds; the caches keep their contents.
        /// </summary>
        public void TearDown()
        {
            //Friend Change Status
            client.OnFriendOnlineStatus -= _CacheStatusAndBroadcastStatusChangedEvent;

            //Friend request received
            client.OnFriendRequestReceived -= _CacheFriendRequestAndBroadcastRequestReceivedEvent;

            //Friend request accepted
            client.OnFriendRequestAccepted -= _CacheNewFriendAndBroadcastRequestAcceptedEvent;

            //Friend request was rejected
            client.OnFriendRequestRejected -= _RemoveCachedRequestAndBroadcastRequestRejectedEvent;

            //Friend was updated
            client.OnGetAllFriendsResponse -= _UpdateFriendsCache;

            //Friend was removed
            client.OnFriendRemoved -= _RemoveCachedFriendAndBroadcastCacheUpdatedEvent;
        }

        private void _CacheStatusAndBroadcastStatusChangedEvent(IClient e, FriendOnlineStatusNotification notification)
        {
            // The cache is updated before the event is raised, so handlers that read
            // GetFriendOnlineStatus see the new value.
            _UpdateOnlineStatusInFriendsCache(notification.ptcsAccountId, notification.online);
            FriendOnlineStatusChanged?.Invoke(this, notification);
        }

        private void _CacheFriendRequestAndBroadcastRequestReceivedEvent(IClient e, FriendRequestReceivedNotification message)
        {
            lock (CacheLock)
            {
                //Static cast the notification to a friendInfo object
                FriendInfo friendInfo = FriendInfo.FromIncomingRequest(message);
                // The indexer overwrites any earlier entry for the same id, for example an
                // outgoing request to that account.
                requestsCache[friendInfo.id] = friendInfo;
            }
            FriendRequestReceived?.Invoke(this, message);
        }

        private void _CacheNewFriendAndBroadcastRequestAcceptedEvent(IClient iClient, FriendRequestAcceptedNotification message)
        {
            //Handle accepted request
            string requestAccountId = message.ptcsAccountId;
            lock (CacheLock)
            {
                // The nested lock is taken again on the same thread, which C# allows. If no cached
                // request exists, the friend entry is built from the notification itself.
                if (ConvertCachedRequestToFriend(requestAccountId) == false)
                {
                    friendsCache[requestAccountId] = FriendInfo.FromAcceptedRequest(message);
                }
            }

            // Only request for friend's online status 
            RequestIsFriendOnlineOverWebsocket(requestAccountId);
            // Online status is requested before and after the event is raised. The replies come
            // back later through _CacheStatusAndBroadcastStatusChangedEvent.
            FriendRequestAccepted?.Invoke(this, message);
            // should still check friend's online status
            RequestIsFriendOnlineOverWebsocket(requestAccountId);
        }

        private void _RemoveCachedFriendAndBroadcastCacheUpdatedEvent(IClient e, FriendRemovedNotification message)
        {
            bool friendRemoved;
            lock (CacheLock)
            {
                friendRemoved = friendsCache.Remove(message.ptcsAccountId);
            }

            // The event is raised only when an entry was actually removed, so notifications about
            // accounts that are not cached stay silent.
            if (friendRemoved)
            {
                FriendsCacheUpdated?.Invoke();
            }
        }

        private void _RemoveCachedRequestAndBroadcastRequestRejectedEvent(IClient e, FriendRequestRejectedNotification message)
        {
            lock (CacheLock)
            {
                // The event below is raised even if no request with that id was cached.
                requestsCache.Remove(message.ptcsAccountId);
            }

            FriendRequestRejected?.Invoke(this, message);
        }

        public void RequestIsFriendOnlineOverWebsocket(string friendPtcsId)
        {
            // Sends the query and does not wait for it. The answer arrives later as an online
            // status notification.
            client.GetFriendOnlineStatus(friendPtcsId, externalToken);
        }

        private void _UpdateOnlineStatusInFriendsCache(string accountId, bool isOnline)
        {
            lock (CacheLock)
            {
                // Status for accounts that are not in the friends cache is dropped and not stored.
                if (friendsCache.TryGetValue(accountId, out FriendInfo friend))
                {
                    if (friend.online != isOnline)
                    {
                        friend.online = isOnline;
                        // Writing the changed entry back keeps the cache current whether
                        // FriendInfo is copied on read or not.
                        friendsCache[accountId] = friend;
                    }
                }
            }
        }

        public void SetAuthToken(string token)
        {
            // Applies to every request sent after this call; requests already under way keep the
            // old token.
            externalToken = token;
        }

        /// <summary>
        /// Returns cached online status for a particular friend.
        /// </summary>
        /// <param name="friendPtcsId"></param>
        /// <returns></returns>
        public bool GetFriendOnlineStatus(string friendPtcsId)
        {
            // Unknown accounts report offline, so false cannot tell "offline" apart from "not a
            // friend".
            if (friendsCache.TryGetValue(friendPtcsId, out FriendInfo friend))
            {
                return friend.online;
            }

            return false;
        }

        /// <summary>
        /// Tries to find the specified friend request in the cache and convert it to a friend.
        /// </summary>
        /// <param name="friendId"></param>
        /// <returns></returns>
        private bool ConvertCachedRequestToFriend(string friendId)
        {
            lock (CacheLock)
            {
                if (!requestsCache.TryGetValue(friendId, out FriendInfo friend))
                {
                    return false;
                }

                // The request is removed and the entry is added to friends with its request type
                // cleared. TryAdd leaves any existing friend entry untouched, yet the method still
                // returns true.
                friend.requestType = FriendRequestType.None;
                requestsCache.Remove(friendId);
                friendsCache.TryAdd(friendId, friend);
            }

            return true;
        }

        /// <summary>
        /// Blocks the user that sent a friend request to the authorized user.
        /// </summary>
        /// <param name="accountId"></param>
        /// <param name="onError"></param>
        /// <returns></returns>
        public async Task<bool> BlockFriendRequestAsync(string accountId, Action<ErrorResponse> onError)
        {
            bool success = false;
            // success stays false unless the success callback has run by the time the awaited call
            // finishes; only then is the request dropped from the cache.
            await client.BlockFriendRequestAsync(externalToken, accountId,
                (IClient sdk, FriendOperationResponse message) => success = true,
                (IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) => { onError?.Invoke(InventoryServiceUtils.ToShared(error)); });
            
            if (success)
            {
                lock (CacheLock)
                {
                    requestsCache.Remove(accountId);
                }
            }

            return success;
        }

        /// <summary>
        /// Unblocks the specified user id for authorized user.
        /// </summary>
        /// <param name="accountId"></param>
        /// <param name="onError"></param>
        /// <returns></returns>
        public async Task<bool> UnblockUserAsync(string accountId, Action<ErrorResponse> onError)
        {
            bool success = false;
            // The blocked cache is not changed here; it is refreshed only by GetBlockedAsync.
            await client.UnblockUserAsync(externalToken, accountId,
                (IClient sdk, UnblockUserResponse message) => success = true,
                (IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                });
            
            return success;
        }

        /// <summary>
        /// Gets users that the authorized user has blocked.
        /// </summary>
        /// <param name="onError"></param>
        /// <returns></returns>
        public async Task<IReadOnlyDictionary<string, FriendInfo>> GetBlockedAsync(Action<ErrorResponse> onError)
        {
            // On success the blocked cache is cleared and rebuilt from the response. On error it
            // keeps its old contents, and those are what gets returned.
            await client.GetAllBlockedAsync(externalToken,
                (IClient sdk, GetAllBlockedResponse message) =>
                {
                    lock (CacheLock)
                    {
                        blockedFriendsCache.Clear();
                        foreach (BlockedInfo info in message.blockedInfos)
                        {
                            FriendInfo blockedFriend = new FriendInfo {id = info.blockedAccountId, screenName = info.blockedScreenName};
                            blockedFriendsCache[blockedFriend.id] = blockedFriend;
                        }
                    }
                },
                (IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                });

            return blockedFriends;
        }
        
        /// <summary>
        /// Gets a list of all incoming friend requests for authorized user.
        /// </summary>
        /// <param name="onError"></param>
        /// <returns></returns>
        public async Task<IReadOnlyDictionary<string, FriendInfo>> GetAllRequestsAsync(Action<ErrorResponse> onError)
        {
            // An empty key list requests no extra profile data for each request.
            return await GetAllRequestsAsync(new List<string>(), onError);
        }
        
        public async Task<IReadOnlyDictionary<string, FriendInfo>> GetAllRequestsAsync(List<string> profileKeys, Action<ErrorResponse> onError)
        {
            await client.GetAllFriendRequestsAsync(externalToken, profileKeys,
                (IClient sdk, GetAllFriendRequestsResponse message) =>
                {
                    lock (CacheLock)
                    {
                        // Signed account ids are saved before the cache is cleared, so they
                        // survive the refresh. For example, a cached request from account A with
                        // signed id S that the response lists again gets S back; outgoing requests
                        // are rebuilt without it.
                        Dictionary<string, ClientNetworking.Models.SignedAccountId> _cachedSignedAccountIdMap = new Dictionary<string, ClientNetworking.Models.SignedAccountId>();
                        foreach (KeyValuePair<string, FriendInfo> request in requestsCache)
                        {
                            _cachedSignedAccountIdMap.Add(request.Key, request.Value.signedAccountId);
                        }

                        // Incoming and outgoing requests share one cache. If the same id appears
                        // in both lists, the outgoing entry, added later, replaces the incoming
                        // one.
                        requestsCache.Clear();
                        foreach (FriendRequestInfo item in message.incomingFriendRequests)
                        {
                            //Static cast to a FriendInfo object
                            FriendInfo request = FriendInfo.FromIncomingRequest(item);
                            
                            //Restore cached signed account id if we have one
                            if (_cachedSignedAccountIdMap.ContainsKey(request.id))
                            {
                                request.signedAccountId = _cachedSignedAccountIdMap[request.id];
                            }

                            foreach (ProfileKeyValue keyValPair in item.friendProfileData)
                            {
                                if (request.profileInfo.ContainsKey(keyValPair.key))
                                {
                                    // The first value for a key is kept. Each later duplicate
                                    // reports error code 42046 through onError, and the loop
                                    // carries on with the next pair.
                                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42046, "duplicate key entries for " + keyValPair.key));
                                }
                                else
                                {
                                    request.profileInfo.Add(keyValPair.key, keyValPair.data);
                                }
                                
                            }
                            requestsCache[request.id] = request;
                        }

                        foreach (FriendRequestInfo item in message.outgoingFriendRequests)
                        {
                            //Static cast to a FriendInfo object
                            FriendInfo request = FriendInfo.FromOutgoingRequest(item);
                            foreach (ProfileKeyValue keyValPair in item.friendProfileData)
                            {
                                if (request.profileInfo.ContainsKey(keyValPair.key))
                                {
                                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42046, "duplicate key entries for " + keyValPair.key));
                                }
                                else
                                {
                                    request.profileInfo.Add(keyValPair.key, keyValPair.data);
                                }
                            }
                            requestsCache[request.id] = request;
                        }
                    }
                },
                (IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                });

            // Returns the live view even when the call failed, in which case it holds the cache as
            // it was before the call.
            return requests;
        }

        /// <summary>
        /// Sends a friend request to the specified user.
        /// </summary>
        /// <param name="accountId"></param>
        /// <param name="screenName"></param>
        /// <param name="onError"></param>
        /// <returns></returns>
        public async Task<HttpStatusCode> SendFriendRequestAsync(string accountId, string screenName, List<string> profileKeys, Action<ErrorResponse> onError)
        {
            // Starts as OK and is changed only by the error callback, so a successful call returns
            // OK.
            HttpStatusCode statusCode = HttpStatusCode.OK;
            await client.SendFriendRequestAsync(externalToken, accountId, screenName, profileKeys,
                (IClient sdk, FriendOperationResponse message) =>
                {
                    lock (CacheLock)
                    {
                        // An existing entry for this account, such as an incoming request from
                        // them, is kept rather than replaced with an outgoing one.
                        if (!requestsCache.ContainsKey(accountId))
                        {
                            requestsCache.Add(accountId, new FriendInfo
                            {
                                id = accountId,
                                screenName = screenName,
                                requestType = FriendRequestType.Outgoing
                            });
                        }
                    }
                },
                (IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    // Taken from the HTTP response, so callers can branch on specific codes as
                    // well as on the onError details.
                    statusCode = response.StatusCode;
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                });

            return statusCode;
        }

        /// <summary>
        /// Rejects a friend request
        /// </summary>
        /// <param name="accountId"></param>
        /// <param name="onError"></param>
        /// <returns></returns>
        public async Task<bool> RejectFriendRequestAsync(string accountId, Action<ErrorResponse> onError)
        {
            bool success = false;
            await client.RejectFriendRequestAsync(externalToken, accountId,
                    (IClient sdk, FriendOperationResponse message) =>
                    {
                        success = true;
                    },
                    (IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                    {
                        onError?.Invoke(InventoryServiceUtils.ToShared(error));
                    });

            // The request leaves the cache only after the server has confirmed the rejection.
            if (success)
            {
                lock (CacheLock)
                {
                    requestsCache.Remove(accountId);
                }
            }

            return success;            
        }

        /// <summary>
        /// Accepts a friend request.
        /// </summary>
        /// <param name="accountId"></param>
        /// <param name="onError"></param>
        /// <returns></returns>
        public async Task<bool> AcceptFriendRequestAsync(string accountId, List<string> profileKeys, Action<ErrorResponse> onError)
        {
            bool success = false;
            await client.AcceptFriendRequestAsync(externalToken, accountId, profileKeys,
                (IClient sdk, FriendOperationResponse message) =>
                {
                    // A reply carrying this exact message counts as a failure. It converts
                    // nothing, does not call onError, and the method returns false.
                    if (message.message != "friend request already handled")
                    {
                        success = true;
                        ConvertCachedRequestToFriend(accountId);
                    }
                },
                (IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                });

            if (success)
            {
                // If the new friend is missing from the cache or has no signed account id, the
                // full list is requested again, and the reply replaces the cache through
                // _UpdateFriendsCache. Otherwise only the friend's online status is requested.
                if (!friendsCache.TryGetValue(accountId, out FriendInfo friend) || friend.signedAccountId == null)
                {
                    RequestGetAllFriendsOverWebsocket(profileKeys);
                }
                else
                {
                    RequestIsFriendOnlineOverWebsocket(accountId);
                }
            }

            return success;
        }
        
        public void RequestGetAllFriendsOverWebsocket(List<string> profileKeys)
        {
            // Sends the request and does not wait; the reply arrives through
            // OnGetAllFriendsResponse.
            client.GetAllFriends(externalToken, profileKeys);
        }

        private void _UpdateFriendsCache(IClient e, GetAllFriendsResponse response)
        {
            lock (CacheLock)
            {
                // The cache is replaced in full. Friends missing from the response drop out, and
                // online status and signed ids come from the response rather than from earlier
                // notifications.
                friendsCache.Clear();
                foreach (ClientNetworking.Models.Friend.FriendInfo item in response.friendInfos)
                {
                    //Static cast to a FriendsInfo object
                    FriendInfo friend = new FriendInfo
                    {
                        id = item.friendAccountId,
                        screenName = item.friendScreenName,
                        online = item.isOnline,
                        profileInfo = new Dictionary<string, string>(),
                        signedAccountId = item.signedAccountId
                    };

                    // Only the first value for each profile key is stored; later duplicates are
                    // skipped.
                    foreach (ProfileKeyValue keyValPair in item.friendProfileData)
                    {
                        if (friend.profileInfo.ContainsKey(keyValPair.key))
                        {
                            ErrorResponseUtils.GetErrorResponse(42046, "duplicate key entries for " + keyValPair.key);
                        }
                        else
                        {
                            friend.profileInfo.Add(keyValPair.key, keyValPair.data);
                        }
                    }
                    friendsCache[friend.id] = friend;
                }
            }
            // Raised once per response after the lock is released, even when the response holds no
            // friends.
            FriendsCacheUpdated?.Invoke();
        }

        /// <summary>
        /// Removes a user from the authorized users friend list
        /// </summary>
        /// <param name="accountId"></param>
        /// <param name="onError"></param>
        /// <returns></returns>
        public async Task<bool> RemoveFriendAsync(string accountId, Action<ErrorResponse> onError)
        {
            bool success = false;
            await client.RemoveFriendAsync(externalToken, accountId,
                (IClient sdk, RemoveFriendResponse message) =>
                {
                    success = true;
                },
                (IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                });

            // The friend is removed from the cache only after the server confirms it. No
            // FriendsCacheUpdated event is raised here.
            if (success)
            {
                lock (CacheLock)
                {
                    friendsCache.Remove(accountId);
                }
            }

            return success;
        }
    }
}
