/*
 * Responses to opening boosters and battle boxes: each lists the opened items with their ids and
 * card lists, and a battle box also names a claimed promo card separately.
 */
using System.Collections.Generic;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class BoosterOpenResponse : RainierResponse
    {
        public List<OpenedBooster> boosters;

        public class OpenedBooster
        {
            public string boosterId;
            public List<string> cards;
        }
    }

    public class BattleBoxOpenResponse : RainierResponse
    {
        public List<OpenedBattleBox> battleBoxes;

        public class OpenedBattleBox
        {
            public string battleBoxId;
            public string claimedPromoCard;
            public List<string> boxCards;
        }
    }
}
