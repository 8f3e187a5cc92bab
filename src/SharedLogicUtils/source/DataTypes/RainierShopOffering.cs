using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SharedLogicUtils.source.DataTypes
{
    // A shop offering as the commerce service lists it. priceData and offeringData are JSON texts:
    // priceData {"<CurrencyType>": "<amount>"}, offeringData {"currencies": {"<CurrencyType>": n}, "items": {"<item guid>": n}}.
    public class RainierShopOffering
    {
        public string shopOfferingId;
        public string creatorId;
        public string name;
        public string description;
        public DateTime startTime;
        public DateTime endTime;
        public bool limited;
        public int limitCount;
        public string offeringData;
        public string priceData;
        // how many were bought in the last purchase
        public int quantity;

        [JsonIgnore]
        public Dictionary<CurrencyType, string> PriceEntry =>
            string.IsNullOrEmpty(priceData)
                ? new Dictionary<CurrencyType, string>()
                : JsonConvert.DeserializeObject<Dictionary<CurrencyType, string>>(priceData);

        [JsonIgnore]
        public OfferingEntry Entry
        {
            get
            {
                OfferingEntry entry = string.IsNullOrEmpty(offeringData) ? null : JsonConvert.DeserializeObject<OfferingEntry>(offeringData);
                entry = entry ?? new OfferingEntry();
                entry.currencies = entry.currencies ?? new Dictionary<CurrencyType, long>();
                entry.items = entry.items ?? new Dictionary<string, int>();
                return entry;
            }
        }

        public class OfferingEntry
        {
            public Dictionary<CurrencyType, long> currencies;
            public Dictionary<string, int> items;
        }
    }
}
