using System.Collections.Generic;

namespace SharedLogicUtils.source.Booster
{
    // The "booster" key of a booster document: its entries and the drop tables each draws from.
    public class BoosterDefinition
    {
        public List<Entry> entries;

        public class Entry
        {
            public List<DropTable> dropTables;
        }

        public class DropTable
        {
            public string dropTableID;
        }
    }
}
