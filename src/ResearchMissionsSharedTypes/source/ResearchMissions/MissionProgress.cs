namespace ResearchMissionsSharedTypes.source.ResearchMissions
{
    // A player's progress on one research mission, as the server reports it.
    public class MissionProgress
    {
        public string MissionId;
    }
}
