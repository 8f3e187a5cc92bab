/*
 * Checks that card data and game data reach the caller from two sources: the files shipped with
 * the SDK, read by the local query classes after RegisterLocalContent, and the in-process
 * platform, through handlers registered by query name. Each platform test resets the platform,
 * registers its handlers, connects a client and passes a PlatformQuery to the static facade's
 * Setup before querying, so the facade talks to that client. A handler gets the request as JSON
 * and builds its answer from it, which also checks the fields the SDK sends. When no handler is
 * registered after a reset, a query gives null and at least one error to the callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using MatchLogic;
using Newtonsoft.Json.Linq;
using RainierClientSDK.Query;
using RainierClientSDK.source.CardInfo;
using RainierClientSDK.source.Game;
using RainierClientSDK.source.OfflineMatch;
using SharedLogicUtils.DataTypes;
using SharedSDKUtils;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;
using CardInfoFacade = RainierClientSDK.source.CardInfo.CardInfo;

namespace RainierClientSDK.Tests
{
    // Card data and game data for matches: from the files the SDK ships (offline) and from the platform's queries.
    public class CardDataTests
    {
        /// <summary>
        /// Card entries keyed by ID. The card-data handler picks from them the ones the request
        /// asks for.
        /// </summary>
        private static readonly JObject Catalogue = new JObject
        {
            ["sv2-010"] = new JObject { ["cardSourceID"] = "sv2-010", ["cardName"] = "Tidefin", ["cardFormat"] = "Pokemon", ["hp"] = 90,
                ["energyType"] = "Water", ["actions"] = new JArray(new JObject { ["actionName"] = "Splash", ["energyCost"] = "WC", ["damage"] = 30 }) },
            ["sve-003"] = new JObject { ["cardSourceID"] = "sve-003", ["cardName"] = "Water Energy", ["cardFormat"] = "BasicEnergy", ["energyType"] = "Water" },
        };

        [Fact]
        public async Task LocalCardDataComesFromTheShippedFile()
        {
            RegisterLocalContent();

            // Both IDs are asked in one call, so a count of 2 shows that the file answers each of
            // them.
            var cards = await new LocalCardInfoQueries().GetCardDataAsync(new List<string> { "swsh12-5_111", "ec_4" }, Fail);

            CardSource basic = cards.Single(card => card.cardSourceID == "swsh12-5_111");
            Assert.Equal(2, cards.Count);
            // The tuple compares the shipped Basic card's format, stage, HP and energy type in a
            // single check.
            Assert.Equal((CardFormat.Pokemon, CardStage.Basic, 60, EnergyType.Lightning), (basic.cardFormat, basic.cardStage, basic.hp, basic.energyType));
            Assert.Equal(("Zap", "LC", 20), (basic.actions[0].actionName, basic.actions[0].energyCost, basic.actions[0].damage));
            Assert.Equal(CardFormat.BasicEnergy, cards.Single(card => card.cardSourceID == "ec_4").cardFormat);
        }

        [Fact]
        public async Task LocalGameDataComesFromTheShippedFile()
        {
            RegisterLocalContent();

            GameDataCacheMessage gameData = await new LocalGameDataQueries().GetGameDataAsync(new BoardEntity(GameMode.Ranked, false), Fail);

            // The shipped file gives a bench limit of 5, unlike the 3 the platform handler serves
            // below, so each test shows which source answered.
            Assert.Equal(5, gameData.gameRules.Single(rule => rule.ruleName == "BenchLimit").value);
        }

        [Fact]
        public async Task CardDataComesFromThePlatformQuery()
        {
            InProcessPlatform.Reset();
            // The handler reads the cardIDs array from the request, so a request without it fails
            // here. cardData is the chosen entries serialized to a string, which the facade has to
            // parse a second time.
            InProcessPlatform.RegisterQueryHandler("card-get-carddata", json => new JObject
            {
                ["error"] = 0,
                ["cardData"] = new JArray(JObject.Parse(json)["cardIDs"].Select(id => Catalogue[(string)id])).ToString(),
            }.ToString());
            // Setup binds the static facade to this connection. It comes after Reset and after the
            // handler is registered.
            CardInfoFacade.Setup(new PlatformQuery(await ConnectAsync("card-data-1")));

            var cards = await CardInfoFacade.GetCardDataAsync(new List<string> { "sv2-010" }, Fail);

            Assert.Equal("Tidefin", cards.Single().cardName);
            // 30 is the damage of the catalogue's Splash action, so the action list survived the
            // string-in-JSON round trip.
            Assert.Equal(30, cards.Single().actions.Single().damage);
        }

        [Fact]
        public async Task CardDataOfAFailedPlatformQueryIsNull()
        {
            InProcessPlatform.Reset();
            // No handler is registered after Reset, so nothing answers the card-data query.
            CardInfoFacade.Setup(new PlatformQuery(await ConnectAsync("card-data-2")));
            var errors = new List<ErrorResponse>();

            var cards = await CardInfoFacade.GetCardDataAsync(new List<string> { "sv2-010" }, errors.Add);

            // A failed query gives null, not an empty list.
            Assert.Null(cards);
            Assert.NotEmpty(errors);
        }

        [Fact]
        public async Task GameDataComesFromThePlatformQuery()
        {
            InProcessPlatform.Reset();
            // The handler copies the request's board.gameMode into its rule, so Ranked coming back
            // shows the facade sends the board's mode there. gameData is again a serialized
            // string, and the string Move in it becomes ActionType.Move.
            InProcessPlatform.RegisterQueryHandler("game-get-gamedata", json => new JObject
            {
                ["error"] = 0,
                ["gameData"] = new JObject
                {
                    ["gameRules"] = new JArray(new JObject { ["gameMode"] = JObject.Parse(json)["board"]["gameMode"], ["ruleName"] = "BenchLimit", ["value"] = 3 }),
                    ["gameActions"] = new JArray(new JObject { ["actionGuid"] = "retreat", ["actionName"] = "Retreat", ["actionType"] = "Move" }),
                }.ToString(),
            }.ToString());
            Game.Setup(new PlatformQuery(await ConnectAsync("game-data-1")));

            GameDataCacheMessage gameData = await Game.GetGameDataAsync(new BoardEntity(GameMode.Ranked, false), Fail);

            Assert.Equal((GameMode.Ranked, "BenchLimit", 3), (gameData.gameRules.Single().gameMode, gameData.gameRules.Single().ruleName, gameData.gameRules.Single().value));
            Assert.Equal(ActionType.Move, gameData.gameActions.Single().actionType);
        }

        [Fact]
        public async Task AFailedGameDataQueryIsReportedToTheGame()
        {
            InProcessPlatform.Reset();
            Game.Setup(new PlatformQuery(await ConnectAsync("game-data-2")));
            var errors = new List<SharedLogicUtils.DataTypes.ErrorResponse>();

            GameDataCacheMessage gameData = await Game.GetGameDataAsync(new BoardEntity(GameMode.Ranked, false), errors.Add);

            Assert.Null(gameData);
            Assert.NotEmpty(errors);
        }

        [Fact]
        public async Task TheBotsCustomizationsComeFromThePlatformQuery()
        {
            InProcessPlatform.Reset();
            // Unlike card and game data, customization here is a JSON object, not a string, and
            // its gameMode is echoed from the request.
            InProcessPlatform.RegisterQueryHandler("offline-get-ai-customizations", json => new JObject
            {
                ["error"] = 0,
                ["customization"] = new JObject
                {
                    ["name"] = "Professor",
                    ["gameMode"] = JObject.Parse(json)["gameMode"],
                    ["deckInfo"] = new JObject { ["id"] = "bot-deck", ["cards"] = new JObject { ["sv2-010"] = 20, ["sve-003"] = 40 } },
                },
            }.ToString());
            // OfflineMatchQueries is built on the PlatformQuery directly rather than through a
            // static facade's Setup.
            var queries = new OfflineMatchQueries(new PlatformQuery(await ConnectAsync("bot-1")));

            PlayerSettings settings = await queries.GetAICustomizations(GameMode.Ranked, Fail);

            Assert.Equal(GameMode.Ranked, settings.gameMode);
            // 20 copies of sv2-010 plus 40 of sve-003 give the 60 cards of the bot's deck.
            Assert.Equal(60, settings.deckInfo.cards.Values.Sum());
        }
    }
}
