/*
 * Static helpers shared by the query code: they turn a server response into an error callback,
 * read set, card-database and deck-definition manifests through an IConfigLoader, and pack two
 * longs into a GUID string. Each manifest reader awaits config values and reshapes them into ID
 * lists or lookups. GetDeckDefinitionsAsync builds on GetDeckDefinitionNamesAsync, using the names
 * it returns as document keys for a second, batched load.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Responses;
using System;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.Utils;

namespace RainierClientSDK.source.Query
{
    public static class QueryUtils
    {
        /// <summary>
        /// Returns true when the caller should stop. A null response is reported as 42027, and a
        /// positive error field is forwarded with the server's own code and message. Zero or
        /// negative counts as success, and a null onError only skips the report.
        /// </summary>
        public static bool CheckHasErrors(RainierResponse response, Action<ErrorResponse> onError)
        {
            if (response == null)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42027, "returned null response from server", null));
                return true;
            }

            if (response.error > 0)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(response.error, response.message, null));
                return true;
            }

            return false;
        }

        public static async Task<List<string>> GetCardSetCompendiumIdsFromManifestAsync(IConfigLoader configLoader)
        {
            // Unlike the readers below, this takes key and version separately and passes null
            // where they pass onError.
            Dictionary<string, string[]> manifest = await configLoader.GetValueAsync<Dictionary<string, string[]>>( "set-manifest", "0.0", "manifest", null );
            manifest.TryGetValue( "sets", out string[] setIds );
            List<string> result = new List<string>();
            foreach( string setId in setIds )
            {
                // Each set ID gets a "-compendium" suffix before its version 0.0 document ID is
                // built.
                result.Add( ConfigUtils.GetDocumentID( setId + "-compendium", "0.0" ) );
            }
            return result;
        }

        public static async Task<string[]> GetSetNamesAsync(IConfigLoader configLoader, Action<ErrorResponse> onError)
        {
            var setManifest = await configLoader.GetValueAsync<Dictionary<string, string[]>>( "set-manifest_0.0", "manifest", onError );
            setManifest.TryGetValue( "sets", out string[] sets );
            return sets;
        }

        public static async Task<string[]> GetCardDatabaseConfigsAsync(IConfigLoader configLoader, string locale, Action<ErrorResponse> onError)
        {
            var manifest = await configLoader.GetValueAsync<List<string>>( "card-databases-manifest_0.0", "card-databases-manifest", onError );
            var sets = new string[manifest.Count];
            for (int i = 0; i < manifest.Count; i++)
            {
                sets[i] = ConfigUtils.GetCardDatabaseID(manifest[i], locale);
            }
            return sets;
        }

        public static async Task<List<string>> GetDeckDefinitionNamesAsync(IConfigLoader configLoader, Action<ErrorResponse> onError)
        {
            var manifest = await configLoader.GetValueAsync<Dictionary<string, string[]>>( "deck-definition-manifest_0.0", "decks", onError );
            var result = new List<string>();
            // The manifest's group keys are dropped, and every GUID array is flattened into one
            // list in dictionary enumeration order.
            foreach (string[] guids in manifest.Values)
            {
                result.AddRange(guids);
            }
            return result;
        }

        public static async Task<Dictionary<string, DeckRecipe>> GetDeckDefinitionsAsync(IConfigLoader configLoader, Action<ErrorResponse> onError)
        {
            var deckDefinitions = new Dictionary<string, DeckRecipe>();
            List<string> deckDefinitionNames = await GetDeckDefinitionNamesAsync(configLoader, onError);
            Dictionary<string, DeckRecipe[]> deckLists = await configLoader.GetValuesAsync<DeckRecipe[]>( deckDefinitionNames, "decks", onError );
            foreach( KeyValuePair<string,DeckRecipe[]> decks in deckLists )
            {
                foreach (DeckRecipe deck in decks.Value)
                {
                    // The first definition seen for an id wins, and later ones with that id are
                    // reported as 42044 and skipped. Which copy survives therefore depends on the
                    // enumeration order of deckLists.
                    if (deckDefinitions.ContainsKey(deck.id))
                    {
                        onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42044, $"The deck definition '{deck.id}' has a duplicate", null));
                    }
                    else
                    {
                        deckDefinitions.Add(deck.id, deck);
                    }
                }
            }
            return deckDefinitions;
        }

        /// <summary>
        /// Puts hi's bytes first and lo's last, in BitConverter's machine byte order. Guid reads
        /// its first eight bytes as little-endian fields but prints the last eight as stored. So on
        /// a little-endian machine, hi = 1, lo = 0 gives 00000001-0000-0000-0000-000000000000,
        /// while hi = 0, lo = 1 gives 00000000-0000-0000-0100-000000000000.
        /// </summary>
        public static string ItemAmountToGuid( long hi, long lo )
        {
            byte[] lowBytes = BitConverter.GetBytes( lo );
            byte[] highBytes = BitConverter.GetBytes( hi );
            byte[] combined = new byte[ lowBytes.Length + highBytes.Length ];
            highBytes.CopyTo( combined, 0 );
            lowBytes.CopyTo( combined, 8 );
            return new Guid( combined ).ToString();
        }
    }
}
