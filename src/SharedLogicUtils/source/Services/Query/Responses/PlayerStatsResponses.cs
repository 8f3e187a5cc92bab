/*
 * One response carries a single TrackedStats; the other carries many, in a map keyed by a string
 * named for game type and mode.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes.PlayerStats;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class PlayerStatsResponse : RainierResponse
    {
        public TrackedStats trackedStats;
    }

    public class PlayerStatsAllStatsResponse : RainierResponse
    {
        public Dictionary<string, TrackedStats> gameTypeAndModeStats;
    }
}
