/*
 * Exercises the static Player, SeasonRank, FTUEReset, LocalizationDebug, ProfileService and
 * ServiceInfo front ends against three back ends. The first is an in-process platform whose query
 * handlers each test registers as lambdas over captured local state. The second is a
 * MockPlayerQuery that keeps the profile in a directory on disk, and the third an in-memory
 * LocalPlayerQuery. Platform tests reset InProcessPlatform, register their handlers and call
 * SetUpPlatformAsync with a distinct name before the first SDK call, then assert on both the
 * values returned and the SDK's cached state. Fail is given as onError where no error is expected,
 * and errors.Add collects ErrorResponses where one is.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using MatchLogic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.FTUEReset;
using RainierClientSDK.source.LocalizationDebug;
using RainierClientSDK.source.Player;
using RainierClientSDK.source.Player.Implementations;
using RainierClientSDK.source.SeasonRank;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.source.Services.Query.Responses.Admin;
using TimeProvider.source;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;

namespace RainierClientSDK.Tests
{
    // Player profile, season rank, FTUE reset, localization debug, profile service and service info,
    // joined as LocalRainierClient.Setup / PlatformRainierClient.Setup join them.
    public class PlayerTests
    {
        // Player on the platform

        [Fact]
        public async Task PlatformPlayerInfoIsReadFromTheProfile()
        {
            InProcessPlatform.Reset();
            // The seed callback writes the account's "player" profile as JSON before the client
            // reads it. activeDeckIDs is keyed by game mode name, so only Ranked has a deck.
            await SetUpPlatformAsync("player-info", seed: account => InProcessPlatform.SetProfileData(account, "player", JsonConvert.SerializeObject(new
            {
                activeDeckIDs = new Dictionary<string, string> { { "Ranked", "deck-9" } },
                ftueCheckpoint = 12,
                ftueVersion = "2.1",
                preferredLocale = "de"
            })));

            PlayerProfileInfo info = await Player.GetPlayerInfoAsync(Fail);

            Assert.Equal("deck-9", info.GetActiveDeckForMode(GameMode.Ranked));
            // QuickPlay has no entry in activeDeckIDs, and the test expects the lookup to give an
            // empty string rather than null.
            Assert.Equal("", info.GetActiveDeckForMode(GameMode.QuickPlay));
            Assert.Equal(12, info.ftueCheckpoint);
            Assert.Equal("2.1", info.ftueVersion);
            Assert.Equal("de", info.preferredLocale);
            // GetPlayerInfoAsync caches the object it returns, and GetCachedPlayerInfo hands back
            // that same instance, not a copy.
            Assert.Same(info, Player.GetCachedPlayerInfo());
        }

        [Fact]
        public async Task PlatformActiveDeckIsSetThenUnset()
        {
            InProcessPlatform.Reset();
            var serverDecks = new Dictionary<GameMode, string>();
            // The handlers hold the server's side of the state: serverDecks records each request
            // keyed by PlayerContext.gameModeForDeck, so the test can compare it with what the
            // client caches.
            InProcessPlatform.RegisterQueryHandler("player-setup-set-active-deck", json =>
            {
                var context = JsonConvert.DeserializeObject<PlayerContext>(json);
                serverDecks[context.gameModeForDeck] = context.deckToSetActive;
                return "{\"error\":0}";
            });
            InProcessPlatform.RegisterQueryHandler("player-unset-active-deck", json =>
            {
                serverDecks.Remove(JsonConvert.DeserializeObject<PlayerContext>(json).gameModeForDeck);
                return "{\"error\":0}";
            });
            await SetUpPlatformAsync("player-deck");

            // The returned profile is the client's updated view after the set query succeeds.
            PlayerProfileInfo set = await Player.SetActiveDeckAsync(GameMode.Constructed, "deck-c", Fail);

            Assert.Equal("deck-c", serverDecks[GameMode.Constructed]);
            // Setting a Constructed deck is expected to make the same deck active for NormalDuel,
            // ComplexDuel, HighLever and SealedDuel, so one Constructed deck is mirrored across
            // those modes.
            foreach (GameMode mode in new[] { GameMode.NormalDuel, GameMode.ComplexDuel, GameMode.HighLever, GameMode.SealedDuel })
            {
                Assert.Equal("deck-c", set.GetActiveDeckForMode(mode));
            }

            PlayerProfileInfo unset = await Player.UnsetActiveDeckAsync(GameMode.Constructed, Fail);

            // Unset removes the Constructed entry on the server, leaving serverDecks empty. The
            // cached SealedDuel lookup then falls back to the empty string.
            Assert.Empty(serverDecks);
            Assert.Equal("", unset.GetActiveDeckForMode(GameMode.SealedDuel));
        }

        [Fact]
        public async Task PlatformFtueCheckpointIsStoredAndTheVersionRead()
        {
            InProcessPlatform.Reset();
            int serverCheckpoint = 0;
            var queried = new List<string>();
            // One handler serves both checkpoint query names. It logs which name was used with the
            // seconds added, keeps the highest checkpoint seen and answers with that number as the
            // whole body.
            Func<string, string> setCheckpoint = json =>
            {
                var context = JsonConvert.DeserializeObject<PlayerContext>(json);
                queried.Add(context.query + " +" + context.addTimeInFTUE + "s");
                serverCheckpoint = Math.Max(serverCheckpoint, context.checkpointToSetFTUE);
                return serverCheckpoint.ToString();
            };
            InProcessPlatform.RegisterQueryHandler("player-setup-set-ftue-checkpoint", setCheckpoint);
            InProcessPlatform.RegisterQueryHandler("player-setup-set-ftue-checkpoint-and-quest", setCheckpoint);
            InProcessPlatform.RegisterQueryHandler("player-setup-get-ftue-version", json =>
                JsonConvert.SerializeObject(new FTUEVersionResponse("2.0", serverCheckpoint)));
            await SetUpPlatformAsync("player-ftue");

            // Checkpoint 3 with 40 s and the final true goes through the -and-quest query, so the
            // server max becomes 3. Checkpoint 2 with 5 s and false goes through the plain query,
            // max(3, 2) stays 3, and both calls return 3.
            Assert.Equal(3, await Player.SetFTUECheckpointAsync(3, 40, null, true, Fail));
            Assert.Equal(3, await Player.SetFTUECheckpointAsync(2, 5, null, false, Fail));
            FTUEVersionResponse version = await Player.GetFTUEVersionAsync(Fail);

            Assert.Equal(new[] { "player-setup-set-ftue-checkpoint-and-quest +40s", "player-setup-set-ftue-checkpoint +5s" }, queried);
            Assert.Equal("2.0", version.ftueVersion);
            // GetFTUEVersionAsync also writes the version into the cached player info. The cached
            // checkpoint still holds the 3 returned by the set calls.
            Assert.Equal("2.0", Player.GetCachedPlayerInfo().ftueVersion);
            Assert.Equal(3, Player.GetCachedPlayerInfo().ftueCheckpoint);
        }

        [Fact]
        public async Task PlatformPreferredLocaleIsSetAndARefusedOneKept()
        {
            InProcessPlatform.Reset();
            // The handler accepts only en, fr and de. Any other locale gets a
            // PlayerInfoQueryResponse with error 42101 and no locale.
            InProcessPlatform.RegisterQueryHandler("set-preferred-locale", json =>
            {
                string locale = JsonConvert.DeserializeObject<PlayerContext>(json).localeToSet;
                return new[] { "en", "fr", "de" }.Contains(locale)
                    ? JsonConvert.SerializeObject(new PlayerInfoQueryResponse { locale = locale })
                    : JsonConvert.SerializeObject(new PlayerInfoQueryResponse { error = 42101, message = $"unsupported locale '{locale}'" });
            });
            await SetUpPlatformAsync("player-locale");
            var errors = new List<ErrorResponse>();

            Assert.Equal("fr", await Player.SetPreferredLocaleAsync("fr", Fail));
            // A refused locale is reported once through onError, and the call returns the locale
            // already held. So "fr" stays both as the result and in the cache.
            Assert.Equal("fr", await Player.SetPreferredLocaleAsync("xx", errors.Add));

            Assert.Equal(42101, Assert.Single(errors).FirstError.code);
            Assert.Equal("fr", Player.GetCachedPlayerInfo().preferredLocale);
        }

        [Fact]
        public async Task PlatformPlayerQueryErrorsReachOnError()
        {
            InProcessPlatform.Reset();
            // Any deck ID not starting with "deck-" is refused with error 42100.
            InProcessPlatform.RegisterQueryHandler("player-setup-set-active-deck", json =>
                JsonConvert.DeserializeObject<PlayerContext>(json).deckToSetActive.StartsWith("deck-")
                    ? "{\"error\":0}"
                    : "{\"error\":42100,\"message\":\"not one of the player's decks\"}");
            await SetUpPlatformAsync("player-errors");
            var errors = new List<ErrorResponse>();

            await Player.SetActiveDeckAsync(GameMode.Ranked, "deck-1", Fail);
            PlayerProfileInfo refused = await Player.SetActiveDeckAsync(GameMode.Ranked, "someone-elses", errors.Add);

            Assert.Equal(42100, Assert.Single(errors).FirstError.code);
            // On refusal the returned info still holds deck-1, set by the previous call, not the
            // refused ID.
            Assert.Equal("deck-1", refused.GetActiveDeckForMode(GameMode.Ranked));

            // a new account has no "player" profile yet: the cached info stays
            errors.Clear();
            Assert.Null(await Player.GetPlayerInfoAsync(errors.Add));
            Assert.Equal(404, Assert.Single(errors).FirstError.code);
            // The failed read does not overwrite the cache: GetCachedPlayerInfo still gives deck-1
            // from the first set.
            Assert.Equal("deck-1", Player.GetCachedPlayerInfo().GetActiveDeckForMode(GameMode.Ranked));

            // a failed FTUE version read reaches onError
            errors.Clear();
            // No handler is registered for the FTUE version query in this test, so the read fails
            // and returns null.
            Assert.Null(await Player.GetFTUEVersionAsync(errors.Add));
            Assert.NotEmpty(errors);
        }

        // Player in the mock environment and locally

        [Fact]
        public async Task MockProfileIsKeptOnDiskAcrossANewQuery()
        {
            // Path.Combine does not create mock-account, so MockPlayerQuery is expected to work
            // with a directory that does not exist yet.
            string playerDirectory = Path.Combine(NewTempDirectory(), "mock-account");
            Player.Setup(new MockPlayerQuery(playerDirectory));

            // Four changes are made in order. Ranked is set and then unset, so only Constructed
            // and checkpoint 4 should survive.
            await Player.SetActiveDeckAsync(GameMode.Constructed, "deck-c", Fail);
            await Player.SetActiveDeckAsync(GameMode.Ranked, "deck-r", Fail);
            await Player.UnsetActiveDeckAsync(GameMode.Ranked, Fail);
            Assert.Equal(4, await Player.SetFTUECheckpointAsync(4, 30, null, false, Fail));

            // A second MockPlayerQuery over the same directory can only see the earlier changes
            // through what was written to disk, which the asserts below check.
            Player.Setup(new MockPlayerQuery(playerDirectory));
            PlayerProfileInfo info = await Player.GetPlayerInfoAsync(Fail);

            Assert.Equal("deck-c", info.GetActiveDeckForMode(GameMode.HighLever));
            Assert.Equal("", info.GetActiveDeckForMode(GameMode.Ranked));
            Assert.Equal(4, info.ftueCheckpoint);
            Assert.Equal(4, (await Player.GetFTUEVersionAsync(Fail)).ftueCheckpoint);
        }

        [Fact]
        public async Task MockProfileFileThatDoesNotFitReachesOnError()
        {
            string playerDirectory = NewTempDirectory();
            // The file holds a number where activeDeckIDs should be a map, so reading it fails.
            // mockPlayerInfo.json is the name MockPlayerQuery reads in that directory.
            File.WriteAllText(Path.Combine(playerDirectory, "mockPlayerInfo.json"), "{\"activeDeckIDs\":5}");
            Player.Setup(new MockPlayerQuery(playerDirectory));
            var errors = new List<ErrorResponse>();

            PlayerProfileInfo info = await Player.GetPlayerInfoAsync(errors.Add);

            Assert.Equal(42041, Assert.Single(errors).FirstError.code);
            // Despite the error, the returned value is the same reference GetCachedPlayerInfo
            // gives.
            Assert.Same(Player.GetCachedPlayerInfo(), info);
        }

        [Fact]
        public async Task LocalProfileIsKeptInMemory()
        {
            // LocalPlayerQuery keeps the profile in memory, with no directory and no platform
            // involved.
            Player.Setup(new LocalPlayerQuery());

            await Player.SetActiveDeckAsync(GameMode.Ranked, "deck-r", Fail);
            await Player.SetFTUECheckpointAsync(2, 10, null, false, Fail);
            await Player.SetPreferredLocaleAsync("fr", Fail);
            PlayerProfileInfo info = await Player.GetPlayerInfoAsync(Fail);
            FTUEVersionResponse version = await Player.GetFTUEVersionAsync(Fail);

            Assert.Equal("deck-r", info.GetActiveDeckForMode(GameMode.Ranked));
            Assert.Equal("fr", info.preferredLocale);
            // The local FTUE version is "1.0", and the checkpoint echoes the 2 set above.
            Assert.Equal(("1.0", 2), (version.ftueVersion, version.ftueCheckpoint));
        }

        // Season rank on the platform

        [Fact]
        public async Task SeasonRankInfoEloAndExpDeltaComeFromTheServer()
        {
            InProcessPlatform.Reset();
            // Both handlers capture rank, so the clear handler's change to previousMatchExpDelta
            // shows up in the response the client receives.
            var rank = new SeasonRankQueryResponse
            {
                exp = 340, highestExp = 410, currentSeason = 3, wins = 7, losses = 2, seasonMatches = 9,
                consecutiveWins = 3, previousMatchExpDelta = 25,
                competitiveElo = new Dictionary<GameMode, uint> { { GameMode.Ranked, 1620 } },
                competitiveEloDefault = 1500,
                claimedPrizeValues_V_1_0 = new List<string> { "season-3-tier-1" }
            };
            InProcessPlatform.RegisterQueryHandler("season-rank-get-season-rank-info", json => JsonConvert.SerializeObject(rank));
            InProcessPlatform.RegisterQueryHandler("season-rank-clear-previous-match-exp-delta", json =>
            {
                rank.previousMatchExpDelta = 0;
                return JsonConvert.SerializeObject(rank);
            });
            await SetUpPlatformAsync("season-info");

            await SeasonRank.UpdateSeasonRankInfoAsync(Fail);

            // The response fields are read back through SeasonRank statics. currentSeason appears
            // as seasonIndex and claimedPrizeValues_V_1_0 as claimedPrizes.
            Assert.Equal((340u, 410u, 3u), (SeasonRank.exp, SeasonRank.highestExp, SeasonRank.seasonIndex));
            Assert.Equal((7u, 2u, 9u, 3), (SeasonRank.wins, SeasonRank.losses, SeasonRank.seasonMatches, SeasonRank.consecutiveWins));
            Assert.Equal(25, SeasonRank.previousMatchExpDelta);
            Assert.Equal(new[] { "season-3-tier-1" }, SeasonRank.claimedPrizes);
            // Elo comes from the competitiveElo map when it has the mode. Otherwise it falls back
            // to competitiveEloDefault, 1500 here.
            Assert.Equal(1620u, SeasonRank.GetCachedCompetitiveEloForMode(GameMode.Ranked));
            // a game mode the server reported no elo for
            Assert.Equal(1500u, SeasonRank.GetCachedCompetitiveEloForMode(GameMode.NormalDuel));

            // The clear query zeroes the captured delta and returns the rank, and the client takes
            // the returned value, so the static reads 0 afterwards.
            await SeasonRank.ClearPreviousMatchExpDelta(Fail);

            Assert.Equal(0, SeasonRank.previousMatchExpDelta);
        }

        [Fact]
        public async Task SeasonRankPrizeClaimReturnsTheGrantsAndAddsTheItems()
        {
            InProcessPlatform.Reset();
            // The info read must run before the claim. It sets the current season to 3, and the
            // claim sends that value as "season".
            InProcessPlatform.RegisterQueryHandler("season-rank-get-season-rank-info", json =>
                JsonConvert.SerializeObject(new SeasonRankQueryResponse { currentSeason = 3, competitiveElo = new Dictionary<GameMode, uint>() }));
            // The handler parses raw JSON for season and for meta, a comma-separated list of
            // config names. If either required config is missing, it answers error 42103.
            InProcessPlatform.RegisterQueryHandler("season-rank-setup-claim-rewards-v-1-0", json =>
            {
                JObject context = JObject.Parse(json);
                uint season = (uint)context["season"];
                string[] configs = ((string)context["meta"]).Split(',');
                if (!configs.Contains("swsh12-5-compendium_0.0") || !configs.Contains("starter-decks_0.0"))
                {
                    return "{\"error\":42103,\"message\":\"the configs of the rewards are missing\"}";
                }
                return JsonConvert.SerializeObject(new SeasonRankClaimResponse
                {
                    grantedCurrencies = new Dictionary<CurrencyType, long> { { CurrencyType.SoftCurrency, 100 * season } },
                    grantedItems = new Dictionary<string, int> { { "swsh12-5_111", 2 }, { "bst_swsh12-5", 1 } },
                    claimedPrizes_V_1_0 = new List<string> { $"season-{season}-tier-1" }
                });
            });
            await SetUpPlatformAsync("season-claim");
            await SeasonRank.UpdateSeasonRankInfoAsync(Fail);

            ReadOnlyCollection<ItemData> granted = await SeasonRank.ClaimPrizesAsync(ActionGroupType.None, Fail);

            // 100 × season 3 gives the 300 soft currency. The two grantedItems entries come back
            // as a Card carrying its service id Card111Guid and a Booster, three items in all.
            Assert.Contains(granted, i => i.itemType == ItemData.ItemType.SoftCurrency && i.amount == 300);
            Assert.Contains(granted, i => i.itemType == ItemData.ItemType.Card && i.clientId == "swsh12-5_111" && i.serviceId == Card111Guid && i.amount == 2);
            Assert.Contains(granted, i => i.itemType == ItemData.ItemType.Booster && i.clientId == "bst_swsh12-5" && i.amount == 1);
            Assert.Equal(3, granted.Count);
            // Claimed cards and boosters are also added to the inventory caches, which are read
            // here through the Cached helper.
            Assert.Equal(2, Cached(InventoryService.GetCachedOwnedCards)["swsh12-5_111"]);
            Assert.Equal(1, Cached(InventoryService.GetCachedBoosters)["bst_swsh12-5"]);
            Assert.Equal(new[] { "season-3-tier-1" }, SeasonRank.claimedPrizes);
        }

        [Fact]
        public async Task SeasonEndStartsTheNewSeasonAndGrantsItsRewards()
        {
            InProcessPlatform.Reset();
            // The handler answers with the season after the one sent, plus new-season exp, a
            // Ranked elo and a booster grant.
            InProcessPlatform.RegisterQueryHandler("season-rewards-get-v-1-0", json =>
            {
                uint season = (uint)JObject.Parse(json)["season"];
                return JsonConvert.SerializeObject(new SeasonRewardsResponse_V_1_0
                {
                    currentSeason = season + 1,
                    newSeasonExp = 100,
                    competitiveElo = new Dictionary<GameMode, uint> { { GameMode.Ranked, 1550 } },
                    grantedItems = new List<ItemData> { new ItemData { clientId = "bst_swsh12-5", amount = 2, itemType = ItemData.ItemType.Booster } }
                });
            });
            await SetUpPlatformAsync("season-end");

            // HasSeasonEnded sends the current season and applies the reply to SeasonRank and the
            // inventory.
            SeasonRewardsResponse_V_1_0 rewards = await SeasonRank.HasSeasonEnded(ActionGroupType.None, Fail);

            // No season info was read first, so the client sends season 0 and the reply is season
            // 1.
            Assert.Equal(1u, rewards.currentSeason);
            // Both exp and highestExp take newSeasonExp, 100, so the new season starts with its
            // highest equal to current.
            Assert.Equal((1u, 100u, 100u), (SeasonRank.seasonIndex, SeasonRank.exp, SeasonRank.highestExp));
            Assert.Equal(1550u, SeasonRank.GetCachedCompetitiveEloForMode(GameMode.Ranked));
            Assert.Equal(2, Cached(InventoryService.GetCachedBoosters)["bst_swsh12-5"]);
        }

        // FTUE reset, localization debug

        [Fact]
        public async Task FtueResetIsDoneOnceAndARefusalReachesOnError()
        {
            InProcessPlatform.Reset();
            bool wasReset = false;
            // wasReset turns true after the first call, so only the first reset succeeds and every
            // later one gets error 42102.
            InProcessPlatform.RegisterQueryHandler("reset-ftue", json =>
            {
                string answer = wasReset
                    ? "{\"error\":42102,\"message\":\"the FTUE was already reset\"}"
                    : "{\"error\":0,\"message\":\"the FTUE was reset\"}";
                wasReset = true;
                return answer;
            });
            await SetUpPlatformAsync("ftue-reset");
            var errors = new List<ErrorResponse>();

            ResetFTUEResponse first = await FTUEReset.ResetFTUEIfNeeded(Fail);
            ResetFTUEResponse second = await FTUEReset.ResetFTUEIfNeeded(errors.Add);

            Assert.Equal((0, "the FTUE was reset"), (first.error, first.message));
            // A refusal still comes back as a response carrying the error code, and it is also
            // reported through onError exactly once.
            Assert.Equal(42102, second.error);
            Assert.Equal(42102, Assert.Single(errors).FirstError.code);
        }

        [Fact]
        public async Task LocalizationDebugCredentialsAreDenied()
        {
            // No platform is set up here; MockLocalizationDebugQuery alone supplies the answer.
            LocalizationDebug.Setup(new MockLocalizationDebugQuery());

            LocalizationDebugCredentialsResponse response = await LocalizationDebug.GetLocalizationDebugCredentialsAsync(Fail);

            Assert.Equal(LocalizationDebugCredentialsResponse.CODE_ERROR_NO_CREDENTIALS_AVAILABLE, response.error);
            Assert.Equal(LocalizationDebug.MESSAGE_PERMISSION_DENIED, response.message);
            Assert.Null(response.localizationCredentials);
        }

        // ProfileService and ServiceInfo go through ClientHandler.instance

        [Fact]
        public async Task ProfileServiceKeepsThePlayerNameOfTheInstall()
        {
            InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("profile-name");

            Assert.True(ProfileService.SetPlayerName("Ash", Fail));
            // a profile value cut short keeps the decks read before the fault
            Dictionary<string, string> decks = ProfileService.DeserializeActiveDecks("{\"Ranked\":\"deck-1\",");

            // The name comes back with the setup name in braces appended, so "profile-name" turns
            // the stored name into "Ash{profile-name}".
            Assert.Equal("Ash{profile-name}", ProfileService.GetPlayerName());
            Assert.Equal("deck-1", Assert.Single(decks).Value);
            // no active deck has been read from the profile
            Assert.Null(ProfileService.GetActivePlayerDeckInfo());
            rainier.Disconnect();
        }

        [Fact]
        public async Task ServiceInfoGivesThePlatformTimeTravelOffset()
        {
            InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("service-info");
            // The offset is set after setup and still shows up in the reply, so the service-info
            // query reads it at call time: 2 hours gives 7200 seconds.
            InProcessPlatform.TimeTravelOffset = TimeSpan.FromHours(2);
            try
            {
                ClientNetworking.Models.GameServer.ServiceInfoResponse info = await ServiceInfo.GetServiceInfo();

                Assert.Equal(7200, info.timeTravelOffset);
                // GetServiceInfo also copies the offset into DateTimeProvider's static, which is
                // why the finally block sets it back to 0.
                Assert.Equal(7200, DateTimeProvider.EnvironmentTimeOffsetSeconds);
            }
            finally
            {
                DateTimeProvider.EnvironmentTimeOffsetSeconds = 0;
                rainier.Disconnect();
            }
        }
    }
}
