using System.Collections.Generic;

namespace ResearchMissionsSharedTypes.source.ResearchMissions
{
    // A named group of research missions, in config order.
    public class MissionGroup
    {
        public string GroupId;
        public IReadOnlyList<ResearchMission> Missions;
    }
}
