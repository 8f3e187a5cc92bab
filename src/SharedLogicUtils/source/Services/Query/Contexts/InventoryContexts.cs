/*
 * Three inventory query contexts: items to repair with their counts, item ids to dust with a meta
 * string, and the sets and decks for item grants.
 */
using System.Collections.Generic;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class InventoryContext : RainierContext
    {
        // item guid -> count
        public Dictionary<string, int> itemsToRepair;

        public InventoryContext(string query) : base(query)
        {
        }
    }

    public class DustContext : RainierContext
    {
        public List<string> itemIds;
        public string meta;

        public DustContext(string query) : base(query)
        {
        }
    }

    public class ItemGrantContext : RainierContext
    {
        /// <summary>
        /// Both lists start empty, so callers can Add to them at once; the fields of the other two
        /// contexts stay null until assigned.
        /// </summary>
        public List<string> setNames = new List<string>();
        public List<string> deckConfigs = new List<string>();

        public ItemGrantContext(string query) : base(query)
        {
        }
    }
}
