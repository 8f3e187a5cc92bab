using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace SharedLogicUtils.source.DeckValidation
{
    // Deck validation rules of a play format, shipped as a binary (UTF-8 JSON) config value.
    public static class RulesFormatValidationData
    {
        public class ValidationData
        {
            public string formatId;
            // card id -> most copies a deck of this format may hold
            public Dictionary<string, int> maxCopiesByCard;
        }

        public static ValidationData GetValidationDataFromBytes(byte[] bytes)
        {
            return JsonConvert.DeserializeObject<ValidationData>(Encoding.UTF8.GetString(bytes));
        }
    }
}
