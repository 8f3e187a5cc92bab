using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking;
using Newtonsoft.Json.Linq;
using RainierClientSDK.Query;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;

namespace RainierClientSDK.Tests
{
    // PlatformQuery, which every platform query of the SDK goes through: typed answers, refusals, user data, wallet.
    public class PlatformQueryTests
    {
        [Fact]
        public async Task RegisteredQueryAnswerComesBackTyped()
        {
            InProcessPlatform.Reset();
            InProcessPlatform.RegisterQueryHandler("season-rank-get-info", json =>
                new JObject { ["error"] = 0, ["message"] = "season " + JObject.Parse(json)["season"] }.ToString());
            IServiceQuery query = new PlatformQuery(await ConnectAsync("pq-1"));

            RainierResponse response = await query.SelectQueryAsync<SeasonRankContext, RainierResponse>(
                new SeasonRankContext("season-rank-get-info") { season = 7 }, Fail);

            Assert.Equal("season 7", response.message);
        }

        [Fact]
        public async Task UnregisteredQueryReachesOnError()
        {
            InProcessPlatform.Reset();
            IServiceQuery query = new PlatformQuery(await ConnectAsync("pq-2"));
            var errors = new List<ErrorResponse>();

            RainierResponse response = await query.SelectQueryAsync<RainierContext, RainierResponse>(new RainierContext("no-such-query"), errors.Add);

            Assert.Null(response);
            Assert.Equal(50000, errors[0].FirstError.code);
        }

        [Fact]
        public async Task UserDataWrittenIsReadBackAndWalletIsRead()
        {
            InProcessPlatform.Reset();
            IClient client = await ConnectAsync("pq-3");
            InProcessPlatform.SeedWallet(client.AccountId, "SoftCurrency", 250);
            IServiceQuery query = new PlatformQuery(client);

            long version = await query.OverWriteUserDataAsync("news", new List<string> { "a", "b" }, Fail);
            List<string> read = await query.GetUserDataAsync<List<string>>("news", Fail);
            Dictionary<CurrencyType, long> currency = await query.GetCurrencyAsync(Fail);

            Assert.True(version >= 0);
            Assert.Equal(new[] { "a", "b" }, read);
            Assert.Equal(250, currency[CurrencyType.SoftCurrency]);
            Assert.Equal(0, currency[CurrencyType.HardCurrency]);
        }
    }
}
