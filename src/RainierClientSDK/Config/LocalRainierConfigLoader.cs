/*
 * Loads configuration documents locally through ContentLoader and caches each one under its full
 * id until ClearCache. For an id, it reads the upload file named by the id plus ".json". It keeps
 * only entries whose start date is not after the time provider's time-traveled now, checks them
 * newest first, and keeps the first entry seen for each key. A binary entry holds a UTF-8 file
 * path whose bytes are loaded separately. Value getters load or reuse the document, then either
 * run a registered conversion on the binary content or defer to the document's own TryGetValue.
 * The cached getters only read the cache, so GetDocumentAsync must have run for that id first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RainierClientSDK.source.ContentLoader;
using RainierClientSDK.source.ContentLoader.DataProviders;
using RainierClientSDK.source.TimeProviderImplementation;
using SharedLogicUtils.Config;
using SharedLogicUtils.Config.Models;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Loading;
using SharedLogicUtils.Utils;
using Newtonsoft.Json;
using TimeProvider.source;
using static SharedLogicUtils.source.DeckValidation.RulesFormatValidationData;
using CardDatabase.DataAccess;

namespace RainierClientSDK.Config
{
    public class LocalRainierConfigLoader : IConfigLoader, IAsyncConfigDocLoader
    {
        private readonly ITimeProvider _timeProvider;
        /// <summary>
        /// Keyed by the exact id string passed to GetDocumentAsync. A hit returns the stored
        /// document without refiltering, so a later change in the time-traveled now is not seen
        /// until ClearCache.
        /// </summary>
        private ConfigDocumentList cachedDocuments = new ConfigDocumentList
        {
            documents = new Dictionary<string, ConfigDocument>()
        };

        /// <summary>
        /// GetValueAsync looks up the exact requested T here. Listed types are built from the
        /// loaded bytes in contentBinary instead of through the document's TryGetValue.
        /// </summary>
        private readonly Dictionary<Type, Func<ConfigData, object>> conversionFunctions = new Dictionary<Type, Func<ConfigData, object>>()
        {
            { typeof(CardDataTable), ConvertConfigToCardDataTable },
            { typeof(ValidationData), ConvertConfigToRulesFormatValidation },
        };

        private const string JsonExtension = ".json";
        /// <summary>
        /// Version passed in the data source context when a binary entry's file is loaded by path.
        /// </summary>
        private const string Version00 = "0.0";

        private static CardDataTable ConvertConfigToCardDataTable(ConfigData value)
        {
            // Uses contentBinary, which GetDocumentAsync fills only for entries marked binary.
            var cardProvider = new BytesCardDataTableProvider(value.contentBinary, null);
            return cardProvider.GetCardDataTable();
        }

        private static ValidationData ConvertConfigToRulesFormatValidation(ConfigData value)
        {
            return GetValidationDataFromBytes(value.contentBinary);
        }

        public static LocalRainierConfigLoader CreateWithTimeTraveling(ITimeProvider timeProvider = null)
        {
            // A null argument falls back to DefaultTimeProvider.
            timeProvider ??= new DefaultTimeProvider();
            return new LocalRainierConfigLoader(timeProvider);
        }

        public static LocalRainierConfigLoader CreateWithoutTimeTraveling()
        {
            return new LocalRainierConfigLoader(new MaxDateTimeTimeProvider());
        }

        private LocalRainierConfigLoader(ITimeProvider timeProvider)
        {
            this._timeProvider = timeProvider;
        }

        public async Task<ConfigDocument> GetDocumentAsync(string documentName, string version, Action<ErrorResponse> onError = null)
        {
            var documentID = ConfigUtils.GetDocumentID(documentName, version);
            return await GetDocumentAsync(documentID, onError);
        }

        public async Task<ConfigDocument> GetDocumentAsync(string documentNameAndVersion, Action<ErrorResponse> onError = null)
        {
            // Any cached id skips all loading, including an id cached with no keys.
            if (!cachedDocuments.documents.TryGetValue(documentNameAndVersion, out var doc))
            {
                var documentNameAndMaybeVersion = ConfigUtils.SplitDocumentNameAndVersion(documentNameAndVersion);
                string documentName = documentNameAndMaybeVersion.Item1,
                        documentVersion = documentNameAndMaybeVersion.Item2;
                
                // The file name is the full id with ".json" appended. The split name and version
                // go into the same context.
                var uploadDocument = await ContentLoader.Load(new DataSourceContext(documentNameAndVersion + JsonExtension, null, null, documentName, documentVersion, null), default(UploadDocument));
                doc = new ConfigDocument
                {
                    id = documentNameAndVersion,
                    revision = Guid.NewGuid().ToString(),
                    keys = new Dictionary<string, ConfigData>(),
                };

                // With no values, the document is still cached, with an empty key set.
                if (uploadDocument.values != null)
                {
                    // The time cutoff is read once per load, so all entries in one document are
                    // filtered against the same instant.
                    IEnumerable<UploadDocumentEntry> filteredEntries = GetOrderedFilteredDocumentEntries(uploadDocument.values, _timeProvider.UtcNowTimeTraveled);
                    foreach (var documentEntry in filteredEntries)
                    {
                        // Entries arrive newest start first, so the first one seen for a key is
                        // the latest that has started, and older entries for that key are skipped.
                        // OrderByDescending is stable, so among entries with equal start times the
                        // one earlier in the file wins.
                        if (!doc.keys.ContainsKey(documentEntry.keyName))
                        {
                            byte[] bytes = null;
                            if (documentEntry.isBinary)
                            {
                                // For binary entries, contentBinary holds a path as UTF-8 text
                                // rather than the content. The real bytes are loaded from that
                                // path, using its file name and version "0.0".
                                var filePath = Encoding.UTF8.GetString(documentEntry.contentBinary);
                                bytes = await ContentLoader.Load<byte[]>(new DataSourceContext(filePath, null, null, Path.GetFileName(filePath), Version00, null), null);
                            }

                            doc.keys.Add(documentEntry.keyName, new ConfigData()
                            {
                                contentType = documentEntry.contentType,
                                contentString = JsonConvert.SerializeObject(documentEntry.content),
                                contentBinary = bytes,
                                isBinary = documentEntry.isBinary,
                            });
                            
                        }
                    }
                }

                
                // Indexer assignment stores the document under the requested id.
                cachedDocuments.documents[documentNameAndVersion] = doc;
                
            }
            return doc;
        }

        public async Task<ConfigDocument> GetDocumentAsync(string documentName, string version, string timeSpan, Action<ErrorResponse> onError = null)
        {
            throw new NotImplementedException("client cannot request date from service");
        }


        public async Task<ConfigDocument> GetDocumentAsync(string documentNameAndVersion, TimeSpan span, Action<ErrorResponse> onError = null)
        {
            throw new NotImplementedException("client cannot request date from service");
        }

        public async Task GetDocumentsNonAllocAsync(List<string> docIDs, List<ConfigDocument> docs, Action<ErrorResponse> onError = null)
        {
            // Loads run one after another, and results are appended to docs in docIDs order
            // without clearing it first.
            foreach (var id in docIDs)
            {
                var doc = await GetDocumentAsync(id, onError);
                docs.Add(doc);
            }
        }


        public ConfigDocument GetCachedDocument(string documentName, string version, Action<ErrorResponse> onError = null)
        {
            var id = ConfigUtils.GetDocumentID(documentName, version);
            return GetCachedDocument(id, onError);
        }

        public ConfigDocument GetCachedDocument(string id, Action<ErrorResponse> onError = null)
        {
            // A missing id returns null, and it is reported only when a callback is given.
            if (!cachedDocuments.documents.TryGetValue(id, out var document) && onError != null)
            {
                
                onError(ErrorResponseUtils.GetErrorResponse(44001, "could not find cached config doc by id '" + id + "'"));
            }
            return document;
        }

        public async Task<T> GetValueAsync<T>(string documentName, string version, string keyName, Action<ErrorResponse> onError = null) where T: class
        {
            var documentID = ConfigUtils.GetDocumentID(documentName, version);
            return await GetValueAsync<T>(documentID, keyName, onError);
        }

        public async Task<T> GetValueAsync<T>(string documentNameAndVersion, string keyName, Action<ErrorResponse> onError = null) where T: class
        {
            var doc = await GetDocumentAsync(documentNameAndVersion, onError);
            T result = default;

            // Matching is by exact type, so a subclass or base of a registered type goes to the
            // TryGetValue path.
            if (conversionFunctions.ContainsKey(typeof(T)))
            {
                if (doc.keys.TryGetValue(keyName, out var configData))
                {
                    try
                    {
                        // The map is keyed by typeof(T), so the cast yields the converted object.
                        // If the conversion throws, the exception is reported and result stays
                        // null.
                        result = conversionFunctions[typeof(T)].Invoke(configData) as T;
                    }
                    catch (Exception e)
                    {
                        onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42074, $"Exception when calling custom conversion function <{typeof(T).Name}>: '{documentNameAndVersion}'\n{e}"));
                    }
                }
                else
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(44002, $"Could not find key '{keyName}' in document '{documentNameAndVersion}'"));
                }
            }
            else if (!doc.TryGetValue(keyName, out result, onError))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(44001, "could not find config document '" + documentNameAndVersion + "'"));
            }
            return result;
        }


        public async Task<Dictionary<string, T>> GetValuesAsync<T>(List<string> configIDs, string sameKey, Action<ErrorResponse> onError) where T: class
        {
            // Every id is paired with the same key. Duplicate ids make ToDictionary throw an
            // ArgumentException.
            var idKeyMap = configIDs.ToDictionary(input => input, input => sameKey);
            return await GetValuesAsync<T>(idKeyMap, onError);
        }

        public async Task<Dictionary<string, T>> GetValuesAsync<T>(Dictionary<string, string> configIDKeyMap, Action<ErrorResponse> onError) where T: class
        {
            var results = new Dictionary<string, T>();
            // Values are fetched one at a time. A value that cannot be found is stored as null
            // rather than left out.
            foreach (var kvp in configIDKeyMap)
            {
                var value = await GetValueAsync<T>(kvp.Key, kvp.Value, onError);
                results.Add(kvp.Key, value);
            }
            return results;
        }

        public T GetCachedValue<T>(string id, string keyName, Action<ErrorResponse> onError = null) where T : class
        {
            var doc = GetCachedDocument(id, onError);
            // Null is passed here, so the missing-key error is raised once, by the code below,
            // with code 44002.
            var success = doc.TryGetValue(keyName, out T result, null);
            if (!success && onError != null)
            {
                onError(ErrorResponseUtils.GetErrorResponse(44002, $"Could not find key '{keyName}' in document '{id}'"));
            }

            return result;
        }

        public Dictionary<string, T> GetCachedValues<T>(string id, IReadOnlyCollection<string> keys, Action<ErrorResponse> onError = null) where T : class
        {
            throw new NotImplementedException();
        }


        public List<string> GetCachedConfigList()
        {
            var list = new List<string>();
            // Returns a new list of the cached ids. Later cache changes do not alter it.
            foreach (var kvp in cachedDocuments.documents)
            {
                list.Add(kvp.Key);
            }
            return list;
        }

        public void ClearCache()
        {
            cachedDocuments.documents.Clear();
        }

        private IEnumerable<UploadDocumentEntry> GetOrderedFilteredDocumentEntries(IEnumerable<UploadDocumentEntry> entries, DateTime timeTraveledDate)
        {
            // Each entry's start is parsed once and carried alongside the entry for both the
            // filter and the sort.
            var datedEntries = entries.Select(entry => new { Entry = entry, FromDate = ParseStartDateTimeWithFallback(entry.dates.from) });
            // Entries with no start date (MinValue) always pass. Unparseable ones (MaxValue) pass
            // only when the cutoff itself is MaxValue.
            var filteredEntries = datedEntries.Where(datedEntry => datedEntry.FromDate <= timeTraveledDate);
            var orderedEntries = filteredEntries.OrderByDescending(datedEntry => datedEntry.FromDate);
            return orderedEntries.Select(datedEntry => datedEntry.Entry);
        }

        private DateTime ParseStartDateTimeWithFallback(string dateTimeString)
        {
            if (String.IsNullOrEmpty(dateTimeString))
            {
                //Deemed "No start date"
                return DateTime.MinValue;
            }

            // AssumeUniversal makes a string without an offset count as UTC. A string with an
            // offset is converted to UTC by UtcDateTime.
            var successfulParse = DateTimeOffset.TryParse(dateTimeString, 
                                                        System.Globalization.CultureInfo.InvariantCulture,
                                                        System.Globalization.DateTimeStyles.AssumeUniversal, 
                                                        out var parsedDatetime);
            if (successfulParse)
            {
                return parsedDatetime.UtcDateTime;
            }

            // A start date that cannot be parsed counts as never started, so the entry is dropped
            // unless the cutoff is MaxValue.
            return DateTime.MaxValue;
        }
    }
}
