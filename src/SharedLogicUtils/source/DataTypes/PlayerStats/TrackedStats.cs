using System.Collections.Generic;

namespace SharedLogicUtils.source.DataTypes.PlayerStats
{
    // A player's statistics for one gameplay type and mode: statistic name -> value.
    public class TrackedStats
    {
        public Dictionary<string, long> statistics;
    }
}
