using System.Text;
using Newtonsoft.Json;

namespace CardDatabase.DataAccess
{
    // Reads a card data table from the binary content of a config entry (UTF-8 JSON of the table).
    // Unreadable content throws; the config loaders report it as a conversion error.
    public class BytesCardDataTableProvider
    {
        private readonly byte[] contentBinary;
        private readonly JsonSerializerSettings serializerSettings;

        public BytesCardDataTableProvider(byte[] contentBinary, JsonSerializerSettings serializerSettings = null)
        {
            this.contentBinary = contentBinary;
            this.serializerSettings = serializerSettings;
        }

        public CardDataTable GetCardDataTable()
        {
            return JsonConvert.DeserializeObject<CardDataTable>(Encoding.UTF8.GetString(contentBinary), serializerSettings);
        }
    }
}
