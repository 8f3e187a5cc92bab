namespace ResearchMissionsSharedTypes.source.ResearchMissions
{
    // One research mission as stored in its config document.
    public class ResearchMission
    {
        public string MissionId;
    }
}
