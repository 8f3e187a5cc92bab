using System.Collections.Generic;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    // Built by the game; the SDK fills in the configs, query and queryType before sending.
    public class BoosterContext : RainierContext
    {
        // booster id -> number of packs to open
        public Dictionary<string, int> packQuantity;
        public List<string> compendiumConfigs;
        public List<string> dropTableConfigs;
    }

    public class BattleBoxContext : RainierContext
    {
        // battle box id -> number of boxes to open
        public Dictionary<string, int> boxes;
        public List<string> compendiumConfigs;
        public List<string> battleBoxConfigs;
    }
}
