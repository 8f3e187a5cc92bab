/*
 * Runs ClientHandler.Setup end to end for each kind of client: LocalRainierClient offline and on
 * its mock platform, and PlatformRainierClient on an InProcessStage and with no stage. Each test
 * seeds or resets InProcessPlatform, runs the set-up through TestPlatform.SetUpAsync or
 * SetUpPlatformAsync, and then reads the static state the set-up leaves behind. That state
 * includes ClientHandler.instance, MatchMaker, Commerce, InventoryService and Friend.helper.
 * Because the state is static, every test runs its own set-up before reading it and disconnects at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.Friend;
using RainierClientSDK.source.Matchmaking;
using SharedLogicUtils.source.Services.Query.Contexts;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;

namespace RainierClientSDK.Tests
{
    // ClientHandler.Setup with each set-up the game can choose, as the game starts the SDK.
    public class SetupTests
    {
        [Fact]
        public async Task LocalOfflineSetUpIsReadyWithTheOfflineMatchMakerAndTheShippedShop()
        {
            // Collects every onError call, so the empty check below shows the offline set-up
            // reported nothing.
            var errors = new List<ErrorResponse>();
            // With useMock false and no stage, the local client ends with the fixed account id
            // "LocalPlayer". The next test, with useMock true, gets an id from the mock platform
            // instead.
            bool success = await SetUpAsync(new LocalRainierClient(), "setup-install", false, onError: errors.Add);
            ClientHandler handler = ClientHandler.instance;

            Assert.True(success);
            Assert.Empty(errors);
            // Comparing a tuple checks status, connection and account in one assertion, and a
            // failure shows all three values.
            Assert.Equal((ClientHandler.ClientStatus.READY, true, "LocalPlayer"), (handler.status, handler.IsConnected, handler.accountID));
            Assert.Equal(2, Commerce.GetCachedShopOfferings().Count);
            // Both callbacks are ignored; only the InMatchmaking flag read next is checked.
            MatchMaker.EnterMatchmaking(new MatchmakingContext(), gameId => { }, error => { });
            Assert.True(MatchMaker.InMatchmaking);
            // IsConnected is read right after Disconnect, so disconnecting must drop the
            // connection flag before it returns.
            handler.Disconnect();
            Assert.False(handler.IsConnected);
        }

        [Fact]
        public async Task LocalMockSetUpLogsIntoTheMockPlatform()
        {
            // useMock true logs the local client into the mock platform. MockAccountAsync logs in
            // again with the same install id to get the account id the handler should hold.
            bool success = await SetUpAsync(new LocalRainierClient(), "setup-install", true);
            ClientHandler handler = ClientHandler.instance;

            Assert.True(success);
            Assert.Equal((ClientHandler.ClientStatus.READY, true), (handler.status, handler.IsConnected));
            Assert.Equal(await MockAccountAsync("setup-install"), handler.accountID);
            // The player name carries the install id in braces.
            Assert.Equal("LocalPlayer{setup-install}", ProfileService.GetPlayerName());
            handler.Disconnect();
        }

        [Fact]
        public async Task PlatformSetUpOnAStageIsReadyWithTheAccountOfThePlatform()
        {
            // Reset comes before any seeding, so the set-up sees only the documents and handlers
            // this test registers.
            InProcessPlatform.Reset();
            // SetUpPlatformAsync runs seed after it sets the shipped documents, so this
            // permissions_0.0 is set after the shipped one.
            PlatformRainierClient rainier = await SetUpPlatformAsync("setup-install",
                seed: account => SetDocument("permissions_0.0", "permissions", @"{ ""Trade"": true, ""Chat"": false }"));

            Assert.Equal((ClientHandler.ClientStatus.READY, true), (rainier.Status, rainier.IsConnected));
            // Trade and Chat come from the seeded document; a key that is absent from it, such as
            // "Unknown", reads as false.
            Assert.Equal((true, false, false), (ClientHandler.instance.PermissionsService.HasPermission("Trade"),
                ClientHandler.instance.PermissionsService.HasPermission("Chat"), ClientHandler.instance.PermissionsService.HasPermission("Unknown")));
            // RegisterAccount is called a second time for the same install id and is expected to
            // return the account the set-up logged into.
            Assert.Equal(InProcessPlatform.RegisterAccount("setup-install"), ClientHandler.instance.accountID);
            Assert.Equal(InventoryStatus.READY, InventoryService.status);
            // Fail turns any error into a test failure; the connection must stay up across the
            // token refresh.
            await ClientHandler.instance.RefreshAccessToken("new-token", Fail);
            Assert.True(rainier.IsConnected);
            ClientHandler.instance.Disconnect();
            Assert.False(rainier.IsConnected);
        }

        // Setting the same client up again while it is connected ends the first session before the second begins.
        [Fact]
        public async Task ASecondPlatformSetUpRunsOnItsOwnConnection()
        {
            // The first set-up below is made without a status callback, so its Connected event is
            // not recorded.
            InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("setup-install");
            var statuses = new List<NetworkStatus>();
            var errors = new List<ErrorResponse>();

            // Status callbacks arrive on the thread pool, so the list is guarded by a lock both
            // here and in the wait below.
            await SetUpAsync(rainier, "setup-install", false, new InProcessStage(), networkStatusChange: status => { lock (statuses) { statuses.Add(status); } });
            MatchMaker.EnterMatchmaking(new MatchmakingContext(), gameId => { }, errors.Add);
            bool matchmaking = MatchMaker.InMatchmaking;
            ClientHandler.instance.Disconnect();
            // Disconnected is raised asynchronously; the test polls for it before checking the
            // list.
            await Until(() => { lock (statuses) { return statuses.Contains(NetworkStatus.Disconnected); } });

            Assert.Empty(errors);
            Assert.True(matchmaking);
            // Exactly one Connected followed by one Disconnected shows that the second session
            // reports its own events, in order.
            Assert.Equal(new[] { NetworkStatus.Connected, NetworkStatus.Disconnected }, statuses);
        }

        // Without a stage the set-up runs on the Mock* services. Their MockQuery refuses every query by design (42009),
        // which the inventory set-up counts as blocking: the set-up ends FAILED, with the mock services in place.
        [Fact]
        public async Task PlatformSetUpWithoutAStageRunsInTheMockEnvironment()
        {
            // the mock environment reads its config documents from the config-cache-mock folder of the game's storage
            string storage = NewTempDirectory();
            // The folder is created by hand because File.Copy does not create missing directories.
            Directory.CreateDirectory(Path.Combine(storage, "config-cache-mock"));
            // Copies each *_0.0.json in the test output folder into the mock config cache.
            foreach (string document in Directory.GetFiles(AppContext.BaseDirectory, "*_0.0.json"))
            {
                File.Copy(document, Path.Combine(storage, "config-cache-mock", Path.GetFileName(document)));
            }
            // useMock true with PlatformRainierClient and no stage picks the Mock* services
            // described above.
            bool success = await SetUpAsync(new PlatformRainierClient(), "setup-install", true, localStorageDirectory: storage);
            ClientHandler handler = ClientHandler.instance;

            Assert.False(success);
            // The set-up is FAILED yet the client is still connected, so the status and the
            // connection are tracked apart.
            Assert.Equal((ClientHandler.ClientStatus.FAILED, true), (handler.status, handler.IsConnected));
            Assert.Equal(await MockAccountAsync("setup-install"), handler.accountID);
            // The mock friend service fills the friend list with its own entries during the
            // set-up.
            Assert.Contains(Friend.helper.friends.Values, friend => friend.screenName == "Blaziken");
            handler.Disconnect();
        }

        // The set-up tolerates the inventory errors it lists as non-blocking; any other one fails it.
        [Fact]
        public async Task ABlockingInventoryErrorFailsThePlatformSetUpAndANonBlockingOneDoesNot()
        {
            InProcessPlatform.Reset();
            // seed runs after SetUpPlatformAsync registers its success handler for this query, so
            // this handler, which answers with error 42025, is the one in force.
            PlatformRainierClient tolerated = await SetUpPlatformAsync("setup-install", seed: account =>
                InProcessPlatform.RegisterQueryHandler("account-setup-grant-new-account-items", json => "{\"error\":42025,\"message\":\"grants pending\"}"));
            // The first client is disconnected before the second set-up reuses the same install
            // id.
            tolerated.Disconnect();
            PlatformRainierClient failed = await SetUpPlatformAsync("setup-install", seed: account =>
                InProcessPlatform.RegisterQueryHandler("account-setup-grant-new-account-items", json => "{\"error\":42010,\"message\":\"no grants\"}"));
            failed.Disconnect();

            // Status still holds the outcome of the set-up after Disconnect.
            Assert.Equal(ClientHandler.ClientStatus.READY, tolerated.Status);
            Assert.Equal(ClientHandler.ClientStatus.FAILED, failed.Status);
        }

        [Fact]
        public async Task PlatformSetUpSwitchesToTheOfflineBotAndBack()
        {
            InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("setup-install");
            var offline = new List<ErrorResponse>();
            var online = NewSource<ErrorResponse>();

            // SwitchOffline(true) moves matchmaking to the offline bot and reports success as
            // true.
            Assert.True(await ClientHandler.instance.SwitchOffline(true, new MatchMakerTimerSettings()));
            // Collects the errors of the offline search; the test later expects exactly one, with
            // code 42066.
            MatchMaker.EnterMatchmaking(new MatchmakingContext(), gameId => { }, offline.Add);
            MatchMaker.RequestCancelMatchmaking();
            Assert.True(await ClientHandler.instance.SwitchOffline(false, new MatchMakerTimerSettings()));
            // The online search reports its error through a completion source, because the denial
            // arrives on another thread.
            MatchMaker.EnterMatchmaking(new MatchmakingContext(), gameId => { }, error => online.TrySetResult(error));
            // only a search queued on the platform can be denied by it
            InProcessPlatform.DenyMatchmaking(rainier.AccountID, 16100, "{\"error\":42070,\"message\":\"denied\"}");
            // Within fails the test if no error arrives within the ten-second patience.
            ErrorResponse denied = await Within(online);
            // InMatchmaking clears asynchronously after the denial, so it is polled for rather
            // than read once.
            await Until(() => !MatchMaker.InMatchmaking);
            ClientHandler.instance.Disconnect();

            Assert.Equal(42066, offline.Single().FirstError.code);
            Assert.Equal((42070, "denied"), (denied.FirstError.code, denied.FirstError.message));
            // After the switch back, the client no longer uses offline mode.
            Assert.False(rainier.UseOffline);
        }

        // Exceptions raised inside the platform client library reach the platform as a metric with the client's state.
        [Fact]
        public async Task ExceptionsOfThePlatformLibraryAreCountedAsMetrics()
        {
            InProcessPlatform.Reset();
            await SetUpPlatformAsync("setup-install");

            // The first frame is in ClientNetworking, so the message is recorded as a metric.
            // "boom" with "ClientNetworking.InProcessClient.Call (at InProcessClient.cs:10)"
            // becomes "net.exception" = "boom @ClientNetworking.InProcessClient.Call", with the
            // "(at …)" part dropped.
            ClientHandler.OnException("boom", "ClientNetworking.InProcessClient.Call (at InProcessClient.cs:10)");
            // A frame in the SDK's own code is expected to produce no metric.
            ClientHandler.OnException("ignored", "RainierClientSDK.MatchService.Update (at MatchService.cs:1)");
            // Ordinary metrics go to the platform as well, with their name and value unchanged.
            SharedLogicUtils.source.Services.Metrics.Increment("concede", "idx:3");
            ClientHandler.instance.Disconnect();

            Assert.Contains(new KeyValuePair<string, string>("net.exception", "boom @ClientNetworking.InProcessClient.Call"), InProcessPlatform.Metrics);
            Assert.DoesNotContain(InProcessPlatform.Metrics, metric => metric.Value.StartsWith("ignored"));
            Assert.Contains(new KeyValuePair<string, string>("concede", "idx:3"), InProcessPlatform.Metrics);
        }

        // The account the mock platform gives an install.
        private static async Task<string> MockAccountAsync(string installId)
        {
            // Stays null if Login never calls back.
            string accountId = null;
            // The id is set in the Login callback; returning it after the await assumes the
            // callback has run by the time Login completes.
            await new MockPlatformSDK.MockPlatformClient().Login(installId, (client, id) => accountId = id);
            return accountId;
        }
    }
}
