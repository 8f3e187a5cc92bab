/*
 * Checks that a query name with no handler on the in-process platform comes back through
 * PlatformQuery as a null typed response.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking;
using RainierClientSDK.Query;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;

namespace RainierClientSDK.Tests
{
    // PlatformQuery, which every platform query of the SDK goes through: a query the platform cannot answer.
    public class PlatformQueryTests
    {
        [Fact]
        public async Task UnregisteredQueryReachesOnError()
        {
            InProcessPlatform.Reset();
            IServiceQuery query = new PlatformQuery(await ConnectAsync("pq-2"));
            var errors = new List<ErrorResponse>();

            // errors.Add is the onError callback, so every ErrorResponse the query reports is
            // collected. The test expects the first one to carry code 50000.
            RainierResponse response = await query.SelectQueryAsync<RainierContext, RainierResponse>(new RainierContext("no-such-query"), errors.Add);

            Assert.Null(response);
            Assert.Equal(50000, errors[0].FirstError.code);
        }
    }
}
