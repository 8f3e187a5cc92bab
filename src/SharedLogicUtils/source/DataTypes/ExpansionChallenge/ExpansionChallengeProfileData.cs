namespace SharedLogicUtils.source.DataTypes.ExpansionChallenge
{
    // The player's progress in the current expansion challenge.
    public class ExpansionChallengeProfileData
    {
        public string currentExpansionChallengeId;
        public int currentLevel;
        public int expansionChallengeTotalXP;
        public bool hasChallengePass;
        public int xpPerLevel;
    }
}
