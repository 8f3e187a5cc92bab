namespace ResearchMissionsSharedTypes.source.ResearchMissions
{
    // Where the research missions live in the config documents.
    public static class ResearchMissionsConfigAddresses
    {
        public static class Root
        {
            // Each key of this document is a mission group; its value is the JSON list of the group's mission config ids.
            public const string DocId = "research-missions_0.0";
        }

        public static class SubKeys
        {
            // The key holding the mission inside each mission's config document.
            public const string MissionsSubKey = "mission";
        }
    }
}
