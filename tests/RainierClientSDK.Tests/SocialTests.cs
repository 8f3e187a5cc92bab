/*
 * Tests the friend and leaderboard services against InProcessPlatform, with separately connected
 * IClients standing for separate devices. Account A's PlatformFriendService is installed in the
 * static Friend facade. B's service, and C's, are separate instances from OtherDevice. An action
 * on one side is checked by awaiting the notification event it raises on the other. Next, Counted,
 * Within and RefreshFriendsAsync turn those thread-pool events into tasks with a time limit.
 * TwoDevicesAsync and BecomeFriendsAsync build the common starting states. The later tests cover
 * failing calls, the MockFriendsQuery service and the Leaderboard facade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Friend;
using ClientNetworking.Models.Leaderboard;
using ClientNetworking.Models.Matchmaking;
using MatchLogic;
using RainierClientSDK.source.Friend;
using RainierClientSDK.source.Friend.Implementations;
using RainierClientSDK.source.Leaderboard;
using RainierClientSDK.source.Matchmaking;
using RainierClientSDK.source.SeasonRank;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Logging.Implementations;
using SharedLogicUtils.source.Services.Query.Contexts;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;
using FriendInfo = RainierClientSDK.source.Friend.FriendInfo;
using SignedAccountId = ClientNetworking.Models.SignedAccountId;

namespace RainierClientSDK.Tests
{
    // The Friend facade holds the service of account A (this device); account B is the game on another device,
    // with its own PlatformFriendService over its own client.
    public class SocialTests
    {
        [Fact]
        public async Task TwoPlatformAccountsBecomeFriends()
        {
            // a and b are the raw clients; bFriends is B's friend service, already set up.
            var (a, b, bFriends) = await TwoDevicesAsync();
            // Every event is subscribed before the request is sent, so a notification that arrives
            // quickly is not missed.
            var received = Next<FriendRequestReceivedNotification>(handler => bFriends.FriendRequestReceived += handler);
            var accepted = Next<FriendRequestAcceptedNotification>(handler => Friend.helper.FriendRequestAccepted += handler);
            var status = Next<FriendOnlineStatusNotification>(handler => Friend.helper.FriendOnlineStatusChanged += handler);

            // A's cache lists the request as Outgoing as soon as the send returns OK, before B has
            // seen it.
            Assert.Equal(HttpStatusCode.OK, await Friend.helper.SendFriendRequestAsync(b.AccountId, "install-b", Friend.ProfileKeys, Fail));
            Assert.Equal(FriendRequestType.Outgoing, Friend.helper.requests[b.AccountId].requestType);
            // B's notification names the sender, A, in ptcsAccountId.
            Assert.Equal(a.AccountId, (await Within(received)).ptcsAccountId);
            Assert.Equal(FriendRequestType.Incoming, bFriends.requests[a.AccountId].requestType);

            // B accepting is what raises the accepted and online-status notifications on A's side.
            Assert.True(await bFriends.AcceptFriendRequestAsync(a.AccountId, Friend.ProfileKeys, Fail));
            Assert.Equal(b.AccountId, (await Within(accepted)).ptcsAccountId);
            // B is connected, so the first status A receives after the accept says online.
            Assert.True((await Within(status)).online);

            // Accepting clears the request on both sides and adds the friend with requestType
            // None.
            Assert.Empty(Friend.helper.requests);
            Assert.Equal(("install-b", FriendRequestType.None), (Friend.helper.friends[b.AccountId].screenName, Friend.helper.friends[b.AccountId].requestType));
            Assert.True(Friend.helper.GetFriendOnlineStatus(b.AccountId));
            Assert.Empty(bFriends.requests);
            Assert.Equal(("install-a", FriendRequestType.None), (bFriends.friends[a.AccountId].screenName, bFriends.friends[a.AccountId].requestType));
            // a request already handled is not accepted twice
            Assert.False(await bFriends.AcceptFriendRequestAsync(a.AccountId, Friend.ProfileKeys, Fail));
        }

        [Fact]
        public async Task RequestsSentBothWaysAreBothAccepted()
        {
            // Each side sends a request to the other and waits until it arrives, so both requests
            // are pending before either is accepted.
            var (a, b, bFriends) = await TwoDevicesAsync();
            var bReceived = Next<FriendRequestReceivedNotification>(handler => bFriends.FriendRequestReceived += handler);
            var aReceived = Next<FriendRequestReceivedNotification>(handler => Friend.helper.FriendRequestReceived += handler);
            var accepted = Next<FriendRequestAcceptedNotification>(handler => Friend.helper.FriendRequestAccepted += handler);
            await Friend.helper.SendFriendRequestAsync(b.AccountId, "install-b", Friend.ProfileKeys, Fail);
            await Within(bReceived);
            await bFriends.SendFriendRequestAsync(a.AccountId, "install-a", Friend.ProfileKeys, Fail);
            await Within(aReceived);

            // B accepts A's request first; B's own request to A is still pending.
            Assert.True(await bFriends.AcceptFriendRequestAsync(a.AccountId, Friend.ProfileKeys, Fail));
            await Within(accepted);
            // B's own request is still listed while B is already a friend
            Assert.Contains(b.AccountId, (await Friend.helper.GetAllRequestsAsync(Fail)).Keys);
            // A can still accept B's request even though they are already friends, and the call
            // returns true.
            Assert.True(await Friend.helper.AcceptFriendRequestAsync(b.AccountId, Friend.ProfileKeys, Fail));

            // Once both requests are accepted, A has no pending requests and B is a plain friend.
            Assert.Empty(Friend.helper.requests);
            Assert.Equal(FriendRequestType.None, Friend.helper.friends[b.AccountId].requestType);
        }

        [Fact]
        public async Task FriendAndRequestListsCarryProfileKeysAndSignedIds()
        {
            var (a, b, bFriends) = await TwoDevicesAsync();
            // C stays out of the friendship; its only part is to send a request to A later.
            IClient c = await ConnectAsync("install-c");
            // Profile data is set on the platform before the friend lists are read, so the reads
            // below can carry it.
            InProcessPlatform.SetProfileData(b.AccountId, "season-rank", "{\"exp\":120}");
            InProcessPlatform.SetProfileData(c.AccountId, "player-prestige", "3");
            await BecomeFriendsAsync(a, b, bFriends);

            // Friend entries are read again so that they carry the profile keys and the signed id.
            await RefreshFriendsAsync();
            FriendInfo friend = Friend.helper.friends[b.AccountId];
            // The JSON {"exp":120} stored under season-rank is read back as a SeasonRankKey with
            // exp 120.
            Assert.True(friend.TryGetKey("season-rank", out SeasonRankKey rank));
            Assert.Equal(120u, rank.exp);
            // player-prestige was set on C, not B, so B's entry has no such key.
            Assert.False(friend.TryGetKey("player-prestige", out int _));
            Assert.Equal(b.AccountId, friend.signedAccountId.accountId);

            var received = Next<FriendRequestReceivedNotification>(handler => Friend.helper.FriendRequestReceived += handler);
            // C uses its own service from OtherDevice, so the request reaches A as an incoming
            // notification.
            Assert.Equal(HttpStatusCode.OK, await OtherDevice(c).SendFriendRequestAsync(a.AccountId, "install-a", Friend.ProfileKeys, Fail));
            await Within(received);
            // The request list is read again with profile keys, replacing A's cached request
            // entries.
            IReadOnlyDictionary<string, FriendInfo> requests = await Friend.helper.GetAllRequestsAsync(Friend.ProfileKeys, Fail);
            Assert.Equal(FriendRequestType.Incoming, requests[c.AccountId].requestType);
            // The stored "3" is read back as the integer 3.
            Assert.True(requests[c.AccountId].TryGetKey("player-prestige", out int prestige));
            Assert.Equal(3, prestige);
            // the signed id the notification brought survives the refresh
            Assert.Equal(c.AccountId, requests[c.AccountId].signedAccountId.accountId);

            var errors = new List<ErrorResponse>();
            // A key list naming player-prestige twice is expected to end in a single error, 42046.
            await Friend.helper.GetAllRequestsAsync(new List<string> { "player-prestige", "player-prestige" }, errors.Add);
            Assert.Equal(42046, Assert.Single(errors).FirstError.code);
            // After the failed read, the cached request still holds the earlier value, kept as the
            // raw string "3".
            Assert.Equal("3", Friend.helper.requests[c.AccountId].profileInfo["player-prestige"]);
        }

        [Fact]
        public async Task RejectedRequestLeavesBothRequestLists()
        {
            // A sends to B, and B rejects once the request has arrived.
            var (a, b, bFriends) = await TwoDevicesAsync();
            var received = Next<FriendRequestReceivedNotification>(handler => bFriends.FriendRequestReceived += handler);
            var rejected = Next<FriendRequestRejectedNotification>(handler => Friend.helper.FriendRequestRejected += handler);

            await Friend.helper.SendFriendRequestAsync(b.AccountId, "install-b", Friend.ProfileKeys, Fail);
            await Within(received);
            // The rejection raises FriendRequestRejected on A's side, and B's service returns
            // true.
            Assert.True(await bFriends.RejectFriendRequestAsync(a.AccountId, Fail));

            Assert.Equal(b.AccountId, (await Within(rejected)).ptcsAccountId);
            // The rejected request is gone from both sides, and no friendship is made.
            Assert.Empty(Friend.helper.requests);
            Assert.Empty(Friend.helper.friends);
            Assert.Empty(bFriends.requests);
        }

        [Fact]
        public async Task BlockedAccountIsListedUntilUnblocked()
        {
            // B sends A a request, so A has an incoming one to block.
            var (a, b, bFriends) = await TwoDevicesAsync();
            var received = Next<FriendRequestReceivedNotification>(handler => Friend.helper.FriendRequestReceived += handler);
            await bFriends.SendFriendRequestAsync(a.AccountId, "install-a", Friend.ProfileKeys, Fail);
            await Within(received);

            // Blocking the sender also removes its pending request from A's list.
            Assert.True(await Friend.helper.BlockFriendRequestAsync(b.AccountId, Fail));
            Assert.Empty(Friend.helper.requests);
            IReadOnlyDictionary<string, FriendInfo> blocked = await Friend.helper.GetBlockedAsync(Fail);
            // The blocked list shows the blocked account under its screen name.
            Assert.Equal("install-b", blocked[b.AccountId].screenName);
            Assert.True(await Friend.helper.UnblockUserAsync(b.AccountId, Fail));
            Assert.Empty(await Friend.helper.GetBlockedAsync(Fail));
            // After unblocking, B can send A a request again, and A's list shows it.
            Assert.Equal(HttpStatusCode.OK, await bFriends.SendFriendRequestAsync(a.AccountId, "install-a", Friend.ProfileKeys, Fail));
            Assert.Contains(b.AccountId, (await Friend.helper.GetAllRequestsAsync(Fail)).Keys);
        }

        [Fact]
        public async Task RemovedFriendLeavesBothFriendLists()
        {
            var (a, b, bFriends) = await TwoDevicesAsync();
            await BecomeFriendsAsync(a, b, bFriends);
            var bUpdated = NewSource<bool>();
            // B's side learns of the removal asynchronously; its cache-updated event marks when it
            // has caught up.
            bFriends.FriendsCacheUpdated += () => bUpdated.TrySetResult(true);

            Assert.True(await Friend.helper.RemoveFriendAsync(b.AccountId, Fail));

            // A's list is checked right after the call, so the remover's own cache is updated
            // before RemoveFriendAsync returns.
            Assert.Empty(Friend.helper.friends);
            await Within(bUpdated);
            Assert.Empty(bFriends.friends);
        }

        [Fact]
        public async Task FriendGoingOfflineIsNotified()
        {
            var (a, b, bFriends) = await TwoDevicesAsync();
            await BecomeFriendsAsync(a, b, bFriends);
            Assert.True(Friend.helper.GetFriendOnlineStatus(b.AccountId));
            // Subscribed only after BecomeFriendsAsync has waited for its online notifications, so
            // only the offline one can complete this source.
            var offline = Next<FriendOnlineStatusNotification>(handler => Friend.helper.FriendOnlineStatusChanged += handler);

            // Closing B's client is what makes the platform tell A that B went offline.
            await b.DisconnectAsync();

            FriendOnlineStatusNotification notification = await Within(offline);
            Assert.Equal((b.AccountId, false), (notification.ptcsAccountId, notification.online));
            // The cached online status follows the notification.
            Assert.False(Friend.helper.GetFriendOnlineStatus(b.AccountId));
        }

        [Fact]
        public async Task DirectMatchInvitationFromFriendReadsBackOnFriendInfo()
        {
            var (a, b, bFriends) = await TwoDevicesAsync();
            await BecomeFriendsAsync(a, b, bFriends);
            // B gets its own matchmaker over B's client to receive the invitation; the MatchMaker
            // facade below uses A's.
            var bMatchMaker = new PlatformMatchMakerService(b, new NullLogger(), null);
            var invited = NewSource<DirectMatchInvitation>();
            bMatchMaker.onDirectMatchInvitation = invitation => invited.TrySetResult(invitation);
            // Reads the friends again so that A's entry for B carries the signed id used to
            // address the invitation.
            await RefreshFriendsAsync();
            MatchMaker.Setup(new PlatformMatchMakerService(a, new NullLogger(), null));
            SignedAccountId friendId = Friend.helper.friends[b.AccountId].signedAccountId;
            try
            {
                // The callbacks are ignored; the test only checks what B receives.
                MatchMaker.SendDirectMatch(new FriendDirectMatchContext { gameMode = GameMode.Ranked, deckID = "deck-a" }, friendId, gameId => { }, error => { });

                DirectMatchInvitation received = await Within(invited);
                // B finds the proposer in its own friend list by the invitation's sourceAccountId.
                FriendInfo proposer = bFriends.friends[received.sourceAccountId];
                // GetFriendDirectMatchContext builds its context from challengeRequest, so the
                // invitation is attached first.
                proposer.challengeRequest = received;
                FriendDirectMatchContext context = proposer.GetFriendDirectMatchContext();

                Assert.Equal(a.AccountId, proposer.id);
                // The game mode comes from A's context, and the gameplay type is FRIEND.
                Assert.Equal((GameMode.Ranked, GameplayType.FRIEND), (context.gameMode, context.gameplayType));
            }
            finally
            {
                MatchMaker.CancelDirectMatch(friendId);
                MatchMaker.Disconnect();
                bMatchMaker.Destroy();
            }
        }

        [Fact]
        public async Task FailedFriendCallsReachOnError()
        {
            InProcessPlatform.Reset();
            // Only A is connected; every account named below is an unknown random guid.
            Friend.Setup(new PlatformFriendService(await ConnectAsync("install-a"), "ptcs-a"));
            var errors = new List<ErrorResponse>();

            // An unknown account gives NotFound, and no request is cached for it.
            Assert.Equal(HttpStatusCode.NotFound, await Friend.helper.SendFriendRequestAsync(Guid.NewGuid().ToString(), "nobody", Friend.ProfileKeys, errors.Add));
            Assert.Empty(Friend.helper.requests);
            Assert.False(await Friend.helper.RemoveFriendAsync(Guid.NewGuid().ToString(), errors.Add));

            // Both failures reach onError with code 404, in the order the calls were made.
            Assert.Equal(new[] { 404, 404 }, errors.Select(e => e.FirstError.code));
        }

        [Fact]
        public async Task MockFriendsKeepTheirOwnLists()
        {
            // MockFriendsQuery starts with its own prefilled requests and friends, found below by
            // screen name.
            Friend.Setup(new MockFriendsQuery());
            // First throws if the mock has no request with this screen name.
            string incoming = Friend.helper.requests.Values.First(r => r.screenName == "Heatmoor").id;
            string friend = Friend.helper.friends.Values.First(f => f.screenName == "Blaziken").id;

            Assert.True(await Friend.helper.AcceptFriendRequestAsync(incoming, Friend.ProfileKeys, Fail));
            Assert.True(await Friend.helper.RemoveFriendAsync(friend, Fail));
            // The request gives no account id, only the lower-case screen name. The assertion
            // below expects it to be listed under the removed friend's id.
            await Friend.helper.SendFriendRequestAsync(null, "blaziken", Friend.ProfileKeys, Fail);

            // The accepted request becomes a friend with requestType None.
            Assert.Equal(FriendRequestType.None, Friend.helper.friends[incoming].requestType);
            Assert.DoesNotContain(incoming, Friend.helper.requests.Keys);
            Assert.DoesNotContain(friend, Friend.helper.friends.Keys);
            Assert.Equal(FriendRequestType.Outgoing, Friend.helper.requests[friend].requestType);
        }

        [Fact]
        public async Task LeaderboardScoresAreReadThroughTheFacade()
        {
            InProcessPlatform.Reset();
            IClient a = await ConnectAsync("install-a");
            // The score is set in the order board, season, group, while ReadScoresAsync below
            // takes board, group, season.
            InProcessPlatform.SetLeaderboardScore("ranked", "s1", "gold", a.AccountId, 200);
            Leaderboard.Setup(new LeaderboardService(a));

            LeaderboardEntries page = await Leaderboard.helper.ReadScoresAsync("ranked", "gold", "s1", 0, 10, Fail);

            // Exactly one entry is expected: A's score of 200.
            Assert.Equal((a.AccountId, 200L), (Assert.Single(page.entries).accountId, page.entries[0].score));
        }

        [Fact]
        public async Task FailedLeaderboardReadReachesOnError()
        {
            InProcessPlatform.Reset();
            Leaderboard.Setup(new LeaderboardService(await ConnectAsync("install-a")));
            var errors = new List<ErrorResponse>();

            // Reading a board that does not exist returns null rather than throwing, and the error
            // goes to onError.
            LeaderboardEntries entries = await Leaderboard.helper.ReadScoresAsync("no-such-board", null, "s1", 0, 10, errors.Add);

            Assert.Null(entries);
            Assert.Equal(404, Assert.Single(errors).FirstError.code);
        }

        // A on this device, the Friend facade's service joined as the set-up joins it; B on another device.
        private static async Task<(IClient a, IClient b, PlatformFriendService bFriends)> TwoDevicesAsync()
        {
            // Each call starts from a reset platform with freshly connected clients for A and B.
            InProcessPlatform.Reset();
            IClient a = await ConnectAsync("install-a");
            IClient b = await ConnectAsync("install-b");
            // A's service goes into the facade with the fixed id "ptcs-a".
            Friend.Setup(new PlatformFriendService(a, "ptcs-a"));
            return (a, b, OtherDevice(b));
        }

        // The other device's friend service, started as the set-up starts its own.
        private static PlatformFriendService OtherDevice(IClient client)
        {
            // The second argument is built from the client's own account id.
            var service = new PlatformFriendService(client, "ptcs-" + client.AccountId);
            // Setup is called by hand because this service is never passed to Friend.Setup.
            service.Setup();
            return service;
        }

        // A (the Friend facade) asks, B accepts; returns once both have the friend and every status reply has arrived
        // (A's accepted handler asks for B's status twice, B's accept asks for A's once).
        private static async Task BecomeFriendsAsync(IClient a, IClient b, PlatformFriendService bFriends)
        {
            // All handlers are attached before the request is sent, so no notification can slip
            // past them.
            var received = Next<FriendRequestReceivedNotification>(handler => bFriends.FriendRequestReceived += handler);
            // A's count is 2 because A's accepted handler asks for B's status twice, as stated
            // above.
            TaskCompletionSource<bool> aStatus = Counted(2, out EventHandler<FriendOnlineStatusNotification> onAStatus);
            Friend.helper.FriendOnlineStatusChanged += onAStatus;
            TaskCompletionSource<bool> bStatus = Counted(1, out EventHandler<FriendOnlineStatusNotification> onBStatus);
            bFriends.FriendOnlineStatusChanged += onBStatus;

            await Friend.helper.SendFriendRequestAsync(b.AccountId, "install-b", Friend.ProfileKeys, Fail);
            await Within(received);
            Assert.True(await bFriends.AcceptFriendRequestAsync(a.AccountId, Friend.ProfileKeys, Fail));
            // Waiting for both counts keeps late status replies from landing in the caller's own
            // handlers.
            await Within(aStatus);
            await Within(bStatus);

            // The counting handlers are removed so that later notifications in the caller's test
            // do not reach them.
            Friend.helper.FriendOnlineStatusChanged -= onAStatus;
            bFriends.FriendOnlineStatusChanged -= onBStatus;
        }

        // A's friend list read again over the websocket, as the game refreshes it.
        private static async Task RefreshFriendsAsync()
        {
            var updated = NewSource<bool>();
            // The request is answered asynchronously, and the cache-updated event marks when A's
            // list holds the new data.
            Friend.helper.FriendsCacheUpdated += () => updated.TrySetResult(true);
            Friend.helper.RequestGetAllFriendsOverWebsocket(Friend.ProfileKeys);
            await Within(updated);
        }

        // The first notification an event raises from now on.
        private static TaskCompletionSource<T> Next<T>(Action<EventHandler<T>> subscribe)
        {
            var source = NewSource<T>();
            // TrySetResult keeps the first notification and ignores any later ones without
            // throwing.
            subscribe((sender, notification) => source.TrySetResult(notification));
            return source;
        }

        /// <summary>
        /// Completes once count notifications have been seen. With count 2, the first call makes
        /// seen 1, the second makes it 2 and completes, and a third, at 3, does nothing.
        /// </summary>
        private static TaskCompletionSource<bool> Counted(int count, out EventHandler<FriendOnlineStatusNotification> handler)
        {
            var source = NewSource<bool>();
            int seen = 0;
            handler = (sender, notification) =>
            {
                // Notifications arrive on the thread pool, so the counter is raised atomically and
                // only one call can see the exact count.
                if (Interlocked.Increment(ref seen) == count)
                {
                    source.TrySetResult(true);
                }
            };
            return source;
        }
    }
}
