/*
 * Declares the asynchronous research mission operations: listing all mission groups and, for a
 * given set of mission ids, reading progress, completing missions, claiming their rewards and
 * resetting their states.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ResearchMissionsSharedTypes.source.ResearchMissions;
using SharedLogicUtils.source.DataTypes;

namespace LANNOLIX.Features.CardDex.ResearchMissions
{
    // Reads the research missions and moves a player's missions through completion and reward claims.
    public interface IResearchMissionProgressService
    {
        Task<IReadOnlyList<MissionGroup>> GetAllMissions();

        Task<IReadOnlyDictionary<string, MissionProgress>> GetMissionProgress(HashSet<string> missionIds);

        Task<IReadOnlyList<string>> AdvanceMissionsToCompletedState(HashSet<string> missionIds);

        /// <summary>
        /// Each pair links a claimed mission's id to the items that claim granted.
        /// </summary>
        Task<IReadOnlyList<(string claimedMissionId, IReadOnlyList<ItemData> itemData)>> GrantRewardsForCompletedMissions(HashSet<string> missionIds);

        Task<IReadOnlyList<string>> ResetMissionStates(IEnumerable<string> missionIds);
    }
}
