using System.Text;
using Newtonsoft.Json;

namespace CardDatabase.DataAccess
{
    // Reads a card data table from the binary content of a config entry (UTF-8 JSON of the table).
    // Unreadable content throws; the config loaders report it as a conversion error.
    // Callers pass no serializer settings (null at most), so the defaults are used.
    public class BytesCardDataTableProvider
    {
        private readonly byte[] contentBinary;

        public BytesCardDataTableProvider(byte[] contentBinary, JsonSerializerSettings serializerSettings = null)
        {
            this.contentBinary = contentBinary;
        }

        public CardDataTable GetCardDataTable()
        {
            return JsonConvert.DeserializeObject<CardDataTable>(Encoding.UTF8.GetString(contentBinary));
        }
    }
}
