/*
 * Reports the items granted by inbox redemption, grouped per claim in the nested ClaimResponseData
 * class beside the base error fields.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class InboxServiceResponse : RainierResponse
    {
        // one entry per redeemed inbox message
        public List<ClaimResponseData> redeemedItemData;

        public class ClaimResponseData
        {
            public List<ItemData> grantedItemData;
        }
    }
}
