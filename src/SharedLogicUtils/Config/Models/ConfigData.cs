namespace SharedLogicUtils.Config.Models
{
    // One key of a config document: JSON text, or binary content (card databases, validation data).
    public class ConfigData
    {
        public string contentType;
        public string contentString;
        public byte[] contentBinary;
        public bool isBinary;
    }
}
