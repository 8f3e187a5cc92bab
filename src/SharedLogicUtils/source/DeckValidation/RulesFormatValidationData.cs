using System.Text;
using Newtonsoft.Json;

namespace SharedLogicUtils.source.DeckValidation
{
    // Deck validation rules of a play format, shipped as a binary (UTF-8 JSON) config value.
    public static class RulesFormatValidationData
    {
        // no caller reads a rule yet
        public class ValidationData
        {
        }

        public static ValidationData GetValidationDataFromBytes(byte[] bytes)
        {
            return JsonConvert.DeserializeObject<ValidationData>(Encoding.UTF8.GetString(bytes));
        }
    }
}
