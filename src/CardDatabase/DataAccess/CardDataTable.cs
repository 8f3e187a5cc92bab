using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CardDatabase.DataAccess
{
    // The card database table: one data record per card id.
    public class CardDataTable
    {
        public Dictionary<string, JObject> cards = new Dictionary<string, JObject>();
    }
}
