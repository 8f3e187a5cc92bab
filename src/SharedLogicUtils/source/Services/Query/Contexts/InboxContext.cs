/*
 * Collects the inbox messages a query acts on, each with its reward metadata, together with a
 * version and the deck and set configs.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class InboxContext : RainierContext
    {
        public SemVer contextVersion;
        public bool verbose;
        public List<string> deckDefinitionConfigs;
        public string[] setNames;
        // message id -> reward metadata of the message
        public Dictionary<string, string> inboxItems = new Dictionary<string, string>();

        public InboxContext(string query) : base(query)
        {
        }

        public void AddInboxItem(string messageId, string metadata)
        {
            // The indexer makes a repeated message id overwrite its metadata rather than throw; a
            // null id still throws ArgumentNullException.
            inboxItems[messageId] = metadata;
        }
    }
}
