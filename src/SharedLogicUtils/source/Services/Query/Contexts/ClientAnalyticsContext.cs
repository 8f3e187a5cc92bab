/*
 * Carries an analytics event to its query: the event type, an integer value, the analytics data
 * and a list of key-value maps to add.
 */
using System.Collections.Generic;
using SharedLogicUtils.DataTypes.ClientAnalytics;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class ClientAnalyticsContext : RainierContext
    {
        public ClientAnalyticsData clientAnalyticsData;
        public string eventType;
        public List<Dictionary<string, object>> listOfKeysToAdd;
        public int value;

        public ClientAnalyticsContext(string query) : base(query)
        {
        }
    }
}
