/*
 * Wraps a query string in a RainierContext for Build & Battle queries.
 */
using SharedLogicUtils.source.Services.Query.Contexts;

namespace LANNOLIX.RainierSDK.BuildAndBattleFeature.Service
{
    public class BuildAndBattleContext : RainierContext
    {
        public BuildAndBattleContext(string query) : base(query)
        {
        }
    }
}
