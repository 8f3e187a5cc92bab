using System.Collections.Generic;

namespace SharedLogicUtils.source.Booster
{
    // The "boosterparent" key of a booster document that groups other boosters: their document names.
    public class BoosterParentTable
    {
        public List<string> entries;
    }
}
