/*
 * Three answers to expansion challenge queries: the archive-and-profile and profile answers both
 * carry the profile data, the first adding archived config ids and the second the amounts granted
 * per item key, while the starter gift answer lists the granted items.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.ExpansionChallenge;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class ExpansionChallengeArchiveAndProfileResponse : RainierResponse
    {
        public ExpansionChallengeProfileData profileData;
        public List<string> archivedConfigs;
    }

    public class ExpansionChallengeProfileResponse : RainierResponse
    {
        public ExpansionChallengeProfileData profileData;
        // item key -> amount granted by a redeemed tier
        public Dictionary<string, long> grantedData;
    }

    public class ExpansionChallengeSeasonalStarterGiftResponse : RainierResponse
    {
        public List<ItemData> grantedItems;
    }
}
