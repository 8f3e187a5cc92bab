/*
 * These tests run the static MatchMaker facade through full matchmaking and direct-match flows,
 * with a second player driven as another client in the same process. Each test hands
 * MatchMaker.Setup a service built over a logged-in client, then starts a search, a cancel or a
 * direct match. It waits on TaskCompletionSources that the facade's callbacks complete, and
 * FailWith faults them on errors. The helpers record every client and every extra service in the
 * fixture's lists. DisposeAsync relies on those lists: it first disconnects the facade and clears
 * its static callbacks, then destroys the other services and disconnects the clients, so no state
 * carries into the next test.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models;
using ClientNetworking.Models.GameServer;
using ClientNetworking.Models.Matchmaking;
using MatchLogic;
using MockPlatformSDK;
using RainierClientSDK.source.Matchmaking;
using SharedLogicUtils.source.Logging.Implementations;
using SharedLogicUtils.source.Services.Query.Contexts;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;

namespace RainierClientSDK.Tests
{
    // The game's MatchMaker facade over the services the set-ups create: MockMatchMakerService over the mock
    // platform, PlatformMatchMakerService over the stand-in platform. The other player is a second client in this process.
    public class MatchmakingTests : IAsyncLifetime
    {
        /// <summary>
        /// Clients opened through ConnectAsync, kept so that DisposeAsync can await their
        /// disconnection.
        /// </summary>
        private readonly List<IClient> clients = new List<IClient>();
        /// <summary>
        /// Clients from LoginMockAsync, disconnected synchronously in teardown.
        /// </summary>
        private readonly List<MockPlatformClient> mockClients = new List<MockPlatformClient>();
        /// <summary>
        /// Services not owned by the facade; MatchMaker.Disconnect does not reach them, so teardown
        /// destroys each one here.
        /// </summary>
        private readonly List<IMatchMakerService> otherServices = new List<IMatchMakerService>();

        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>
        /// MatchMaker is static, so any callback left set would outlive the test and fire into
        /// sources from a finished test; the facade is disconnected before its clients.
        /// </summary>
        public async Task DisposeAsync()
        {
            MatchMaker.Disconnect();
            MatchMaker.onCancelMatchmakeTimeout = null;
            MatchMaker.onReceiveMatchCreatedTimeout = null;
            MatchMaker.onDirectMatchInvitation = null;
            MatchMaker.onDirectMatchCancellation = null;
            MatchMaker.onDirectMatchTimeout = null;
            otherServices.ForEach(service => service.Destroy());
            mockClients.ForEach(client => client.Disconnect());
            foreach (IClient client in clients)
            {
                await client.DisconnectAsync();
            }
            // A static flag on MatchService, reset here so the next test starts with it false.
            MatchService.handleMessages = false;
        }

        /// <summary>
        /// Three mock accounts share one lobby: B searches Ranked and C searches Standard before A
        /// searches Ranked, so A can only pair with B.
        /// </summary>
        [Fact]
        public async Task MockClientsInOneLobbyAreMatched()
        {
            // as LocalRainierClient.Setup(useMock: true): the mock client logs in and the account id is kept
            var game = new LocalRainierClient();
            // The handler is built around the game object and is not kept.
            new ClientHandler(game);
            // Only A's login writes the account id into the game, because A is the one that goes
            // through the facade.
            MockPlatformClient mockA = await LoginMockAsync("mm-mock-a", id => game.AccountID = id);
            MockPlatformClient mockB = await LoginMockAsync("mm-mock-b", id => { });
            MockPlatformClient mockC = await LoginMockAsync("mm-mock-c", id => { });
            var serviceB = new MockMatchMakerService(mockB);
            var serviceC = new MockMatchMakerService(mockC);
            otherServices.AddRange(new[] { serviceB, serviceC });
            // TrySetResult is used so that a second callback on an already completed source is
            // ignored rather than throwing.
            var joinedB = NewSource<string>();
            serviceB.onJoinGame = (ticket, _) => joinedB.TrySetResult(ticket);
            serviceB.EnterMatchmaking(Search(GameMode.Ranked));
            serviceC.EnterMatchmaking(Search(GameMode.Standard));

            MatchMaker.Setup(new MockMatchMakerService(mockA));
            var joinedA = NewSource<string>();
            // FailWith turns a matchmaking error into a faulted task, so the await below throws
            // instead of waiting for a ticket that never comes.
            MatchMaker.EnterMatchmaking(Search(GameMode.Ranked), ticket => joinedA.TrySetResult(ticket), FailWith(joinedA));

            string ticketA = await Within(joinedA);
            // Both players receive the same ticket, which is what shows they were paired with each
            // other.
            Assert.Equal(await Within(joinedB), ticketA);
            Assert.False(MatchMaker.InMatchmaking);
            // C had no Standard partner, so it is still searching; it is cancelled so it leaves
            // the lobby before teardown destroys it.
            Assert.True(serviceC.InMatchmaking);
            serviceC.RequestCancelMatchmaking();
        }

        // A search the game leaves by disconnecting proposes no match to a player still waiting in the lobby.
        [Fact]
        public async Task ASearchLeftByDisconnectingMatchesNobody()
        {
            var game = new LocalRainierClient();
            new ClientHandler(game);
            MockPlatformClient mockA = await LoginMockAsync("mm-left-a", id => game.AccountID = id);
            MockPlatformClient mockB = await LoginMockAsync("mm-left-b", id => { });
            var serviceB = new MockMatchMakerService(mockB);
            otherServices.Add(serviceB);
            var joinedB = NewSource<string>();
            serviceB.onJoinGame = (ticket, _) => joinedB.TrySetResult(ticket);
            // B waits in the QuickPlay lobby before A's search starts.
            serviceB.EnterMatchmaking(Search(GameMode.QuickPlay));

            MatchMaker.Setup(new MockMatchMakerService(mockA));
            MatchMaker.EnterMatchmaking(Search(GameMode.QuickPlay), ticket => { }, error => { });
            // the search's first look at the lobby finds the other player
            await Task.Delay(500);
            // A's search ends while B is still waiting.
            MatchMaker.Disconnect();

            // The test passes when B's join source is still unset after four seconds, which makes
            // WaitAsync throw TimeoutException.
            await Assert.ThrowsAsync<TimeoutException>(() => joinedB.Task.WaitAsync(TimeSpan.FromSeconds(4)));
        }

        [Fact]
        public async Task PlatformClientsInTheQueueAreMatchedOnTheFirstSearch()
        {
            // The platform is static, so it is reset to clear accounts and queues left by earlier
            // tests.
            InProcessPlatform.Reset();
            IClient a = await ConnectAsync("mm-plat-a");
            IClient b = await ConnectAsync("mm-plat-b");
            SetupPlatformMatchMaker(a, new MatchMakerTimerSettings());
            var joinedA = NewSource<string>();
            MatchMaker.EnterMatchmaking(Search(GameMode.Ranked), gameId => joinedA.TrySetResult(gameId), FailWith(joinedA));
            // The transaction id is captured to show that the second EnterMatchmaking call below
            // neither replaces nor restarts the search.
            long transactionId = MatchMaker.Settings.matchTransactionID;

            // entering again while searching keeps the first search
            MatchMaker.EnterMatchmaking(Search(GameMode.Standard), gameId => joinedA.TrySetResult(gameId), FailWith(joinedA));
            Assert.Equal((transactionId, GameMode.Ranked), (MatchMaker.Settings.matchTransactionID, MatchMaker.Settings.gameMode));

            // B queues from the raw client after A is already searching, so A's first search is
            // the one that finds B.
            JoinGame gameB = await BeginMatchmakingAsync(b);
            string gameIdA = await Within(joinedA);

            // B joins with its ticket, and the game id it gets back must equal the one reported to
            // A.
            Assert.Equal(await JoinAsync(b, gameB), gameIdA);
            // The facade's success path also records the game id in MatchService.
            Assert.Equal(gameIdA, MatchService._gameID);
        }

        [Fact]
        public async Task DirectMatchFromAFriendIsReceivedAndAccepted()
        {
            // B goes through the facade and receives the invitation; A is a raw client that
            // proposes.
            var (a, b) = await FriendsAsync("mm-dm");
            SetupPlatformMatchMaker(b, new MatchMakerTimerSettings());
            var invited = NewSource<DirectMatchInvitation>();
            MatchMaker.onDirectMatchInvitation = invitation => invited.TrySetResult(invitation);
            var gameA = NewSource<JoinGame>();
            // The proposer learns of its game through OnJoinGame once B accepts.
            a.OnJoinGame = (sdk, game) => gameA.TrySetResult(game);

            // the proposer's client sends what PlatformMatchMakerService.SendProposeDirectMatch sends
            var proposal = new FriendDirectMatchContext { gameplayType = GameplayType.FRIEND, gameMode = GameMode.Ranked, deckID = "deck-a", matchTime = 600f, useAutoSelect = false, useMatchTimer = true };
            // The proposal's context is sent serialized as bytes.
            a.SendProposeDirectMatch(new ProposeDirectMatch(0, new SignedAccountId { accountId = b.AccountId }, proposal.ToByteArray()));
            DirectMatchInvitation received = await Within(invited);
            // A pending invitation is kept under the proposer's account id.
            Assert.Same(received, MatchMaker.pendingDirectMatchInvitations[a.AccountId]);

            // The acceptance deliberately differs from the proposal in matchTime and useAutoSelect
            // and leaves gameMode and useMatchTimer unset, so the asserts below can show which
            // fields the accept overwrites.
            var acceptance = new FriendDirectMatchContext { deckID = "deck-b", matchTime = 1200f, useAutoSelect = true };
            var joinedB = NewSource<string>();
            MatchMaker.AcceptDirectMatchInvitation(acceptance, new SignedAccountId { accountId = a.AccountId }, gameId => joinedB.TrySetResult(gameId), FailWith(joinedB), FailWith(joinedB));
            string gameIdB = await Within(joinedB);

            Assert.Equal(await JoinAsync(a, await Within(gameA)), gameIdB);
            // After acceptance the context holds the proposal's values: gameMode Ranked, matchTime
            // 600 rather than 1200, useAutoSelect false and useMatchTimer true.
            Assert.Equal(GameMode.Ranked, acceptance.gameMode);
            Assert.Equal(600f, acceptance.matchTime);
            Assert.False(acceptance.useAutoSelect);
            Assert.True(acceptance.useMatchTimer);
            // inviteGuid is filled from the invitation's mmToken, which ties the acceptance to
            // this proposal.
            Assert.Equal(received.mmToken, acceptance.inviteGuid);
            Assert.Equal(GameplayType.FRIEND, MatchMaker.Settings.gameplayType);
            // Once accepted, the invitation is removed from the pending map.
            Assert.Empty(MatchMaker.pendingDirectMatchInvitations);
        }

        [Fact]
        public async Task CancelledSearchEndsAndCancellingAgainIsRefused()
        {
            InProcessPlatform.Reset();
            IClient a = await ConnectAsync("mm-cancel-a");
            SetupPlatformMatchMaker(a, new MatchMakerTimerSettings());
            var errors = new List<ErrorResponse>();
            // No success callback is given. Errors can arrive on another thread, so the list is
            // locked on every access.
            MatchMaker.EnterMatchmaking(Search(GameMode.Ranked), null, error => { lock (errors) { errors.Add(error); } });

            MatchMaker.RequestCancelMatchmaking();
            await Until(() => { lock (errors) { return errors.Count == 1; } });
            // The first cancel ends the live search, and the search's error callback receives code
            // 42066.
            Assert.Equal(42066, errors[0].FirstError.code);
            // the service leaves matchmaking just after it tells the game
            await Until(() => !MatchMaker.InMatchmaking);

            // A cancel with no search is refused before the call returns, because the assert reads
            // errors[1] without waiting.
            MatchMaker.RequestCancelMatchmaking();
            Assert.Equal(42065, errors[1].FirstError.code);
        }

        [Fact]
        public async Task ADenialWithAPlainTextReasonEndsTheSearch()
        {
            InProcessPlatform.Reset();
            IClient a = await ConnectAsync("mm-denied-a");
            SetupPlatformMatchMaker(a, new MatchMakerTimerSettings());
            var denied = NewSource<ErrorResponse>();
            MatchMaker.EnterMatchmaking(Search(GameMode.Ranked), gameId => { }, error => denied.TrySetResult(error));

            // The platform denies A with code 16100 and a plain text reason.
            InProcessPlatform.DenyMatchmaking(a.AccountId, 16100, "matchmaking is closed");
            ErrorResponse error = await Within(denied);
            await Until(() => !MatchMaker.InMatchmaking);

            // The game sees a different code, 42040, but the platform's message text reaches it
            // unchanged.
            Assert.Equal((42040, "matchmaking is closed"), (error.FirstError.code, error.FirstError.message));
        }

        [Fact]
        public async Task JoinedMatchWithoutMatchCreatedTimesOutAndRequeues()
        {
            InProcessPlatform.Reset();
            IClient a = await ConnectAsync("mm-requeue-a");
            IClient b = await ConnectAsync("mm-requeue-b");
            // A game that has not been created within 300 ms times out; the timer checks every 50
            // ms.
            SetupPlatformMatchMaker(a, new MatchMakerTimerSettings(receiveMatchCreateTimeoutMilliseconds: 300, intervalMilliseconds: 50));
            var timedOut = NewSource<ErrorResponse>();
            MatchMaker.onReceiveMatchCreatedTimeout = error => timedOut.TrySetResult(error);
            var gameIds = new List<string>();
            // Each successful join appends its game id; errors from the search fault the timeout
            // source.
            MatchMaker.EnterMatchmaking(Search(GameMode.Ranked), gameId => { lock (gameIds) { gameIds.Add(gameId); } }, FailWith(timedOut));

            // B's first queue pairs with A, but no MatchCreated follows.
            await BeginMatchmakingAsync(b);
            // the game server, which sends MatchCreated, is not part of the stand-in
            Assert.Equal(42066, (await Within(timedOut)).FirstError.code);
            // A is queued again without a new EnterMatchmaking call, so B's second queue pairs
            // with it a second time.
            await BeginMatchmakingAsync(b);

            await Until(() => { lock (gameIds) { return gameIds.Count == 2; } });
            // Two joins with different game ids show that the requeue produced a new game.
            Assert.NotEqual(gameIds[0], gameIds[1]);
        }

        [Fact]
        public async Task DirectMatchNotAcceptedInTimeIsCancelledForTheFriend()
        {
            var (a, b) = await FriendsAsync("mm-dm-timeout");
            // B's service stands apart from the facade, which belongs to A. Adding it to
            // otherServices makes sure teardown destroys it.
            var serviceB = new PlatformMatchMakerService(b, new NullLogger(), new MatchMakerTimerSettings());
            otherServices.Add(serviceB);
            var invited = NewSource<DirectMatchInvitation>();
            var withdrawn = NewSource<ClientNetworking.Models.Matchmaking.CancellationToken>();
            serviceB.onDirectMatchInvitation = invitation => invited.TrySetResult(invitation);
            serviceB.onDirectMatchCancellation = token => withdrawn.TrySetResult(token);
            // A direct match not accepted within 500 ms times out, with checks every 50 ms.
            SetupPlatformMatchMaker(a, new MatchMakerTimerSettings(directMatchTimeoutMilliseconds: 500, intervalMilliseconds: 50));
            var timedOut = NewSource<ErrorResponse>();
            MatchMaker.onDirectMatchTimeout = error => timedOut.TrySetResult(error);
            var cancelled = NewSource<ErrorResponse>();

            MatchMaker.SendDirectMatch(new FriendDirectMatchContext { gameMode = GameMode.Ranked, deckID = "deck-a" }, new SignedAccountId { accountId = b.AccountId },
                null, error => cancelled.TrySetResult(error));
            DirectMatchInvitation received = await Within(invited);
            Assert.Equal(a.AccountId, received.sourceAccountId);
            // The invitation's shared context decodes as a MatchSharedContext that carries the
            // proposer's game mode.
            Assert.Equal(GameMode.Ranked, MatchSharedContext.FromBytes(received.sharedContext).gameMode);
            Assert.True(serviceB.pendingDirectMatchInvitations.ContainsKey(a.AccountId));

            // One timeout produces three results. The facade's timeout callback gets 42039, the
            // send's error callback gets 42066, and the friend receives a cancellation with the
            // invitation's mmToken.
            Assert.Equal(42039, (await Within(timedOut)).FirstError.code);
            Assert.Equal(42066, (await Within(cancelled)).FirstError.code);
            Assert.Equal(received.mmToken, (await Within(withdrawn)).mmToken);
            // The friend's pending invitation is cleared, and A is no longer matchmaking.
            Assert.Empty(serviceB.pendingDirectMatchInvitations);
            Assert.False(MatchMaker.InMatchmaking);
        }

        [Fact]
        public async Task InvitationIsDroppedWhenTheFriendGoesOffline()
        {
            var (a, b) = await FriendsAsync("mm-offline");
            SetupPlatformMatchMaker(b, new MatchMakerTimerSettings());
            var invited = NewSource<DirectMatchInvitation>();
            MatchMaker.onDirectMatchInvitation = invitation => invited.TrySetResult(invitation);
            a.SendProposeDirectMatch(new ProposeDirectMatch(0, new SignedAccountId { accountId = b.AccountId }, new FriendDirectMatchContext { gameMode = GameMode.Ranked }.ToByteArray()));
            await Within(invited);
            Assert.True(MatchMaker.pendingDirectMatchInvitations.ContainsKey(a.AccountId));

            // The proposer only disconnects; it sends no cancellation.
            await a.DisconnectAsync();

            // Removal happens asynchronously, so the count is polled.
            await Until(() => MatchMaker.pendingDirectMatchInvitations.Count == 0);
        }

        // as PlatformRainierClient.Setup with a stage: the matchmaker over the connected client, handed to the facade
        private static void SetupPlatformMatchMaker(IClient client, MatchMakerTimerSettings timerSettings)
        {
            // The logger discards output; timerSettings controls the timeouts each test exercises.
            MatchMaker.Setup(new PlatformMatchMakerService(client, new NullLogger(), timerSettings));
        }

        private async Task<IClient> ConnectAsync(string installId)
        {
            IClient client = await TestPlatform.ConnectAsync(installId);
            // Registered so that DisposeAsync disconnects it.
            clients.Add(client);
            return client;
        }

        private async Task<MockPlatformClient> LoginMockAsync(string installId, Action<string> onLogin)
        {
            var client = new MockPlatformClient();
            // Recorded before login, so teardown still disconnects it if the login fails.
            mockClients.Add(client);
            // The login callback passes only the account id on to the caller.
            await client.Login(installId, (sdk, id) => onLogin(id));
            return client;
        }

        // Two connected accounts that are friends: a direct match is between friends.
        private async Task<(IClient a, IClient b)> FriendsAsync(string installPrefix)
        {
            // The platform is reset here, so callers start from an empty platform with just these
            // two accounts.
            InProcessPlatform.Reset();
            IClient a = await ConnectAsync(installPrefix + "-a");
            IClient b = await ConnectAsync(installPrefix + "-b");
            // A sends the request and B accepts it; either error callback fails the test.
            await a.SendFriendRequestAsync(null, b.AccountId, "b", null, null, (sdk, response, error) => Assert.Fail(error.ToString()));
            await b.AcceptFriendRequestAsync(null, a.AccountId, null, null, (sdk, response, error) => Assert.Fail(error.ToString()));
            return (a, b);
        }

        // The other player's client queues as any game client does and hears of the game it is paired into.
        private static async Task<JoinGame> BeginMatchmakingAsync(IClient client)
        {
            var game = NewSource<JoinGame>();
            // This replaces any OnJoinGame handler the client already had.
            client.OnJoinGame = (sdk, joinGame) => game.TrySetResult(joinGame);
            // The search is always Ranked, so it pairs with the Ranked searches the tests start
            // through the facade.
            client.SendBeginMatchmaking(7, Search(GameMode.Ranked).ToByteArray());
            return await Within(game);
        }

        private static async Task<string> JoinAsync(IClient client, JoinGame game)
        {
            string gameId = null;
            // gameId is set only by the success callback; if that callback has not run when the
            // call completes, null is returned.
            await client.JoinGameAsync(new JoinGameRequest(game.ticket, null), (sdk, response) => gameId = response.gameId, (sdk, response, error) => Assert.Fail(error.ToString()));
            return gameId;
        }

        private static MatchmakingContext Search(GameMode gameMode)
        {
            // Every search is a FreeMatch with an empty lobby code and the same deck; only the
            // game mode varies.
            return new MatchmakingContext { gameplayType = GameplayType.FreeMatch, gameMode = gameMode, lobbyCode = "", deckID = "deck-1" };
        }

        private static Action<ErrorResponse> FailWith<T>(TaskCompletionSource<T> source)
        {
            // TrySetException is used so that an error arriving after the source has completed is
            // ignored.
            return error => source.TrySetException(new Exception(error.ToString()));
        }
    }
}
