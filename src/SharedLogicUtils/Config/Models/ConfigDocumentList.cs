using System.Collections.Generic;

namespace SharedLogicUtils.Config.Models
{
    // The loaders' document cache, saved to disk as JSON; documents by id.
    public class ConfigDocumentList
    {
        public Dictionary<string, ConfigDocument> documents = new Dictionary<string, ConfigDocument>();
    }
}
