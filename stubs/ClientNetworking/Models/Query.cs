// Stand-in for the platform client library (ClientNetworking): game query results.
using System.Collections.Generic;
using ClientNetworking.Models.Commerce;
using Newtonsoft.Json;

namespace ClientNetworking.Models.Query
{
    public class QueryResponse
    {
        // the JSON the game's query handler returned
        public string result;
        // collections the query granted
        public List<PlayerCollection> collections;

        public R resultAsJson<R>()
        {
            return JsonConvert.DeserializeObject<R>(result);
        }
    }

    public class QueryMessage
    {
    }
}
