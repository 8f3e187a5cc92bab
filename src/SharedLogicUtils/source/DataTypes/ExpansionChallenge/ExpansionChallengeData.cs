using System.Collections.Generic;

namespace SharedLogicUtils.source.DataTypes.ExpansionChallenge
{
    // The "data" key of an expansion challenge document (the document id is the challenge id).
    public class ExpansionChallengeData
    {
        public string expansionId;
        public string expansionPassItemId;
        public string expansionPassPlusItemId;
        public string tierUnlockItemId;
        // tiers above this level need the challenge pass
        public int maxFreeTierLevel;
        // per tier: reward item id -> amount
        public List<Dictionary<string, int>> expansionTiers;
    }
}
