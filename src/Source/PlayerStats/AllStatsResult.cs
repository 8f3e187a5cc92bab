using System.Collections.Generic;
using System.Text;
using SharedLogicUtils.source.DataTypes.PlayerStats;

namespace RainierClientSDK.source.PlayerStats
{
#nullable enable
    /// <summary>
    /// the all stats player stats result, stores pve/pvp stats
    /// </summary>
    public class AllStatsResult
    {
        /// <summary>
        /// Dictionary that stores player stats
        /// </summary>
        public Dictionary<string, TrackedStats> gameTypeAndModeStats = new Dictionary<string, TrackedStats>();
        
        /// <summary>
        /// Generates the string of this object for Logging purposes
        /// </summary>
        /// <returns>Returns a string of the contents</returns>
        override public string ToString()
        {
            // Used for logging only. Each dictionary key becomes a section header, followed by one
            // "name: value" line per statistic.
            var builder = new StringBuilder();
        
            builder.AppendLine("Tracked Stats:");
            // Dictionary enumeration order is not guaranteed, so the section order may vary.
            foreach (var gameModeAndTypeEntry in gameTypeAndModeStats)
            {
                builder.AppendLine("------  " + gameModeAndTypeEntry.Key + "  ------");
                foreach (var stat in gameModeAndTypeEntry.Value.statistics)
                {
                    builder.AppendLine($"{stat.Key}: {stat.Value}");
                }
            }
        
            return builder.ToString();
        }
    }
}
