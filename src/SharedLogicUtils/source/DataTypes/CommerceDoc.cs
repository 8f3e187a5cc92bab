using System.Collections.Generic;

namespace SharedLogicUtils.source.DataTypes
{
    // A local shop offering file of the mock commerce service.
    public class CommerceDoc
    {
        public List<RainierShopOffering> shopOfferings;
    }
}
