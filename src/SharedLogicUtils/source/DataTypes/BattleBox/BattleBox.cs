using System.Collections.Generic;

namespace SharedLogicUtils.source.DataTypes.BattleBox
{
    // The "battlebox" key of a battle box document: the boxes it can open to, each a fixed list of card ids.
    public class BattleBox
    {
        public List<Box> battleBoxes;

        public class Box
        {
            public List<string> cards;
        }
    }
}
