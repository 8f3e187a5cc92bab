/*
 * A base query context holding the query name, its type and its action group, plus a generic
 * subclass that adds a typed payload field.
 */
using SharedLogicUtils.source.DataTypes.Analytics;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    // Sent whole as the JSON context of a platform query; the field names are the wire names.
    public class RainierContext
    {
        public enum RainierContextType
        {
            CardDexStatus,
            BOOSTER_OPEN,
            BATTLE_BOX_OPEN
        }

        public string query;
        public RainierContextType queryType;
        public ActionGroupType actionGroupType;

        /// <summary>
        /// Leaves query null and queryType at CardDexStatus, the enum's first value (0).
        /// </summary>
        public RainierContext()
        {
        }

        public RainierContext(string query)
        {
            this.query = query;
        }

        public RainierContext(string query, RainierContextType queryType)
        {
            this.query = query;
            this.queryType = queryType;
        }
    }

    public class RainierContext<T> : RainierContext
    {
        public T payload;

        /// <summary>
        /// Sets only query and payload, so queryType stays at its default, CardDexStatus.
        /// </summary>
        public RainierContext(string query, T payload) : base(query)
        {
            this.payload = payload;
        }
    }
}
