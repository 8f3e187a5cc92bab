/*
 * A JSON query answer that adds, to the inherited error and message, the items granted for each
 * completed mission.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class ResearchMissionsRewardResponse : RainierResponse
    {
        // mission id -> items granted for it
        public Dictionary<string, List<ItemData>> completedMissionRewards;
    }
}
