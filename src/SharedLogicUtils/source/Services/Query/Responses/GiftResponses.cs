/*
 * A gift query returns the claimed gift values, and a claim returns the granted items and the
 * claimed gifts, all under versioned field names.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    // The "gifts" profile document.
    public class GiftQueryResponse : RainierResponse
    {
        public List<string> claimedGiftValues_V_1_0;
    }

    public class GiftClaimResponse : RainierResponse
    {
        public List<ItemData> gifts_V_1_0;
        public List<string> claimedGifts_V_1_0;
    }
}
