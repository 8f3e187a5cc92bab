/*
 * Builds configuration documents from JSON files in one local directory and keeps the built
 * documents in an in-memory list that is mirrored to config-cache.json in that same directory. The
 * constructor creates the directory if needed and loads the cache file. GetDocumentAsync scans the
 * directory and keeps only the value entries whose date window is active. It merges those entries
 * per key into a ConfigDocument, stores the result in the cache and writes the cache to disk when
 * useCache is set. Value getters either rebuild the document from disk or read only the in-memory
 * cache. A getter then applies a registered type converter or the document's own TryGetValue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SharedLogicUtils.Config;
using SharedLogicUtils.Config.Models;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Loading;
using SharedLogicUtils.Utils;
using TimeProvider;
using TimeProvider.source;

namespace RainierClientSDK.Config
{
    public partial class LocalConfigLoader : IConfigLoader, IAsyncConfigDocLoader
    {
        /// <summary>
        /// Serves both as the folder scanned for source JSON files and as the folder that holds the
        /// cache file.
        /// </summary>
        private readonly string cachePath;
        /// <summary>
        /// Only controls whether the cache is written to disk. The in-memory cache is still loaded
        /// and updated when this is false.
        /// </summary>
        private bool useCache = true;
        /// <summary>
        /// The scans in GetDocumentAsync and GetRawConfigDoc skip a file by the base name
        /// "config-cache", so renaming this file means changing those checks too.
        /// </summary>
        private string cacheFile => Path.Combine(cachePath, "config-cache.json");
        private ConfigDocumentList cachedDocuments = new ConfigDocumentList();

        /// <summary>
        /// DateTime.MinValue means no override, so date filtering uses
        /// DateTimeProvider.UtcNowTimeTraveled instead.
        /// </summary>
        private DateTime overrideTime;

        //Register our conversion methods
        private readonly Dictionary<Type, Func<ConfigData,object>> conversionFunctions = new Dictionary<Type, Func<ConfigData, object>>()
        {
            {typeof(CardDatabase.DataAccess.CardDataTable), ConvertConfigToCardDataTable}
        };

        /// <summary>
        /// Passes DateTime.MinValue as the override time, which disables the override.
        /// </summary>
        public LocalConfigLoader(string cachePath, bool useCache = true) : this(cachePath, DateTime.MinValue, useCache){}
        public LocalConfigLoader(string cachePath, DateTime overrideTime, bool useCache = true)
        {
            this.useCache = useCache;
            this.cachePath = cachePath;
            this.overrideTime = overrideTime;
            // Only IOException is caught here. Any other exception from CreateDirectory leaves the
            // constructor.
            if (!Directory.Exists(cachePath))
            {
                try
                {
                    Directory.CreateDirectory(cachePath);
                }
                catch (IOException e)
                {
                    Console.WriteLine($"failed to initialize LocalConfigLoader because path '{cachePath}' did not exist and could not be created. Exception: '{e.Message}'");
                    // Returning here skips LoadFromDisk, so the loader starts with the empty list
                    // set at the field.
                    return;
                }
            }

            // Replaces the empty initial list with whatever was saved on disk by an earlier run.
            cachedDocuments = ConfigUtils.LoadFromDisk(cacheFile);
        }

        #region IConfigLoader Interface

        public async Task<Dictionary<string, T>> GetValuesAsync<T>(List<string> configIDs, string sameKey, Action<ErrorResponse> onError) where T : class
        {
            // Every id is paired with the same key name. ToDictionary throws ArgumentException if
            // configIDs contains a duplicate.
            var configIDKeyMap = configIDs.ToDictionary(input => input, input => sameKey);
            return await GetValuesAsync<T>(configIDKeyMap, onError);
        }

        public async Task<Dictionary<string, T>> GetValuesAsync<T>(Dictionary<string, string> configIDKeyMap, Action<ErrorResponse> onError) where T : class
        {
            var results = new Dictionary<string, T>();
            // Documents are fetched one after another, and each fetch rescans the directory. A
            // missing document or key still adds an entry whose value is whatever GetValueAsync
            // returned, usually null.
            foreach (var kvp in configIDKeyMap)
            {
                var value = await GetValueAsync<T>(kvp.Key, kvp.Value, onError);
                results.Add(kvp.Key, value);
            }
            return results;
        }
        /// <summary>
        /// Reads only the in-memory cache and never touches the source files, so it sees documents
        /// as of the last successful GetDocumentAsync or the loaded cache file.
        /// </summary>
        public T GetCachedValue<T>(string id, string keyName, Action<ErrorResponse> onError = null) where T : class
        {
            var doc = GetCachedDocument(id, onError);
            if (!doc.TryGetValue(keyName, out T result))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.KeyNotFound, $"Could not find key '{keyName}' in document '{id}'"));
            }
            return result;
        }

        public List<string> GetCachedConfigList()
        {
            var list = new List<string>();
            foreach (var kvp in cachedDocuments.documents)
            {
                list.Add(kvp.Key);
            }
            return list;
        }
        /// <summary>
        /// Clears both copies so a later constructor call cannot reload the deleted entries.
        /// </summary>
        public void ClearCache()
        {
            if (File.Exists(cacheFile))
            {
                File.Delete(cacheFile);
            }
            cachedDocuments = new ConfigDocumentList();
        }
        #endregion

        #region IAsyncConfigDocLoader Inteface
        /// <summary>
        /// Appends to the caller's list in docIDs order. A document that fails to build is still
        /// appended as the default value.
        /// </summary>
        public async Task GetDocumentsNonAllocAsync(List<string> docIDs, List<ConfigDocument> docs, Action<ErrorResponse> onError = null)
        {
            foreach (var id in docIDs)
            {
                var doc = await GetDocumentAsync(id, onError);
                docs.Add(doc);
            }
        }
        #endregion

        #region config specific functions

        public async Task<ConfigDocument> GetDocumentAsync(string id, Action<ErrorResponse> onError = null)
        {
            // A zero span means only entries valid at the current (or override) time are kept.
            return await GetDocumentAsync(id, TimeSpan.Zero, onError);
        }

        public async Task<ConfigDocument> GetDocumentAsync(string documentName, string version,
            Action<ErrorResponse> onError = null)
        {
            var id = ConfigUtils.GetDocumentID(documentName, version);
            return await GetDocumentAsync(id, TimeSpan.Zero, onError);
        }

        public ConfigDocument GetCachedDocument(string id, Action<ErrorResponse> onError = null)
        {
            // On a miss the out variable stays at its default, and that default is returned after
            // reporting DocumentNotFound.
            if (!cachedDocuments.documents.TryGetValue(id, out var document))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.DocumentNotFound, $"could not find cached config doc by id '{id}'"));
            }

            return document;
        }

        public async Task<ConfigDocument> GetDocumentAsync(string documentName, string version, string dateTime,
            Action<ErrorResponse> onError = null)
        {
            var id = ConfigUtils.GetDocumentID(documentName, version);
            // The string is parsed as a TimeSpan, so "1.00:00:00" widens the window by one day. On
            // a parse failure span stays TimeSpan.Zero.
            TimeSpan.TryParse(dateTime, out var span);
            return await GetDocumentAsync(id, span, onError);
        }

        /// <summary>
        /// The span widens the active window both ways. With a one-day span, an entry that ended 12
        /// hours ago is kept because now minus one day is earlier than its end. An entry starting
        /// in two days is dropped because now plus one day is still before its start.
        /// </summary>
        public async Task<ConfigDocument> GetDocumentAsync(string id, TimeSpan span, Action<ErrorResponse> onError = null)
        {
            var document = default(ConfigDocument);
            // Rethrowing from the error handler turns any JSON problem into an exception caught by
            // the per-file catch below. DateParseHandling.None keeps date text as strings for
            // DateTime.TryParse.
            var serializerSettings = new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    Console.WriteLine($"Serialization exception when getting document '{id}' '{args.ErrorContext.Error}'");
                    throw args.ErrorContext.Error;
                },
                DateParseHandling = DateParseHandling.None

            };
            // Every JSON file is tried, not just one named after the id. TryGetUploadDocument
            // decides whether a file holds this id, and the break below keeps the first file that
            // builds successfully.
            foreach (var file in Directory.GetFiles(cachePath, "*.json"))
            {
                // check if this is our cache file, we should skip it in this loop
                var fileName = Path.GetFileNameWithoutExtension(file);
                if (fileName == "config-cache")
                {
                    continue;
                }

                try
                {
                    // A false result skips the file without reporting an error.
                    if (!TryGetUploadDocument(file, id, cachePath, serializerSettings, out var uploadDocument))
                    {
                        continue;
                    }
                    document = new ConfigDocument {id = id, keys = new Dictionary<string, ConfigData>()};
                    // An empty values array is thrown as an exception so the shared catch resets
                    // the document and reports it.
                    if (uploadDocument.values == null || uploadDocument.values.Length == 0)
                    {
                        document = default(ConfigDocument);
                        throw new ArgumentNullException($"The 'values' field of the document '{uploadDocument.id}' has no entries. The extended ConfigData object must implement a 'values' field with at least one entry. Please check your implementation.");
                    }
                    // Surviving entries are sorted by their raw 'from' text, a string comparison
                    // rather than a date comparison, with null or empty text first. A later entry
                    // for the same key overwrites earlier top-level fields, so the latest-starting
                    // active entry wins on conflicts.
                    foreach (var entry in uploadDocument.values.Where(x =>
                    {
                        var validFrom = false;
                        var validTo = false;
                        // A bound that is missing or fails to parse leaves its flag false, so that
                        // side of the window is open.
                        var fromDate = DateTime.MaxValue;
                        var toDate = DateTime.MinValue;
                        if (!string.IsNullOrEmpty(x.dates.from))
                            validFrom = DateTime.TryParse(x.dates.from, out fromDate);
                        if (!string.IsNullOrEmpty(x.dates.to))
                            validTo = DateTime.TryParse(x.dates.to, out toDate);

                        var now = overrideTime == DateTime.MinValue ? DateTimeProvider.UtcNowTimeTraveled : overrideTime;
                        var currentTime = now;
                        // Subtract throws when the result would fall before DateTime.MinValue, so
                        // the lower edge is clamped there instead.
                        try
                        {
                            currentTime = currentTime.Subtract(span);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            currentTime = DateTime.MinValue;
                        }
                        // The entry has already ended, even allowing for the span.
                        if (validTo && currentTime > toDate)
                        {
                            return false;
                        }
                        var after = now;
                        // Add throws past DateTime.MaxValue, so the upper edge is clamped instead.
                        try
                        {
                            after = after.Add(span);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            after = DateTime.MaxValue;
                        }
                        // The entry has not started yet, even allowing for the span.
                        if (validFrom && after < fromDate) 
                        {
                            return false;
                        }
                        return true;
                    }).OrderBy(x => x.dates.from))
                    {
                        // The cast throws InvalidCastException if content is not a
                        // Dictionary<string, object>. The catch below handles it like any other
                        // parse failure for this file.
                        if (!document.keys.ContainsKey(entry.keyName))
                        {
                            document.keys[entry.keyName] = new ConfigData
                            {
                                contentType = entry.contentType,
                                contentString = JsonConvert.SerializeObject((Dictionary<string, object>)entry.content),
                                contentBinary = entry.contentBinary,
                                isBinary = entry.isBinary
                            };
                        }
                        else
                        {
                            // The merge is shallow, so a nested object in a later entry replaces
                            // the earlier one whole. The content type and binary fields come from
                            // the later entry only.
                            var jsonData = JsonConvert.DeserializeObject<Dictionary<string, object>>(document.keys[entry.keyName].contentString);
                            foreach (var kvp in (Dictionary<string, object>)entry.content)
                            {
                                jsonData[kvp.Key] = kvp.Value;
                            }
                            var newConfig = new ConfigData
                            {
                                contentType = entry.contentType,
                                contentString = JsonConvert.SerializeObject(jsonData),
                                contentBinary = entry.contentBinary,
                                isBinary = entry.isBinary
                            };
                            document.keys[entry.keyName] = newConfig;
                        }
                    }
                    // All entries were filtered out by their dates, so the build counts as a
                    // failure.
                    if (document.keys.Count == 0)
                    {
                        document = default(ConfigDocument);
                        throw new ArgumentOutOfRangeException($"The 'values' field of the document '{uploadDocument.id}' has no entries. The extended ConfigData object must implement a 'values' field with at least one entry. Please check your implementation.");
                    }
                    // The document is serialized while revision still holds its default, so
                    // identical keys always give the same hash.
                    document.revision = Hashing.GetSHA256(JsonConvert.SerializeObject(document));
                    break;
                }
                catch (Exception e)
                {
                    // The reset prevents a half-built document from this file being returned, and
                    // the loop moves on to the next file.
                    document = default(ConfigDocument);
                    // Errors are reported only for the file named after the id. Failures in other
                    // files are silent.
                    if (fileName == id)
                    {
                        onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.ParsingError, $"skipping local file '{file}' because of an exception while parsing:\n'{e.Message}'\n"));
                    }
                }
            }
            // A document left at its default fails this id check, which is how "no file produced
            // it" is detected.
            if (document.id != id)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.DocumentNotFound, $"failed to retrieve document with id '{id}'"));
            }
            else if (ConfigUtils.UpdateCache(ref cachedDocuments, document) && useCache)
            {
                ConfigUtils.SaveToDisk(cacheFile, cachedDocuments);
            }
            return document;
        }

        /// <summary>
        /// Unlike GetDocumentAsync, only a file whose name exactly equals the id is read. Its value
        /// entries are returned unfiltered and unmerged, and the default is returned if no file
        /// matches.
        /// </summary>
        public UploadDocument GetRawConfigDoc(string id, Action<ErrorResponse> onError)
        {
            var uploadDocument = default(UploadDocument);
            var serializerSettings = new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    Console.WriteLine($"Serialization exception when getting document '{id}' '{args.ErrorContext.Error}'");
                    throw args.ErrorContext.Error;
                },
                DateParseHandling = DateParseHandling.None

            };
           
            foreach (var file in Directory.GetFiles(cachePath, "*.json"))
            {
                //Need to make sure we aren't pulling the local cache into memory
                var fileName = Path.GetFileNameWithoutExtension(file);
                if (fileName == "config-cache")
                {
                    continue;
                }

                // The comparison is exact and case-sensitive, so "Shop" does not match a file
                // named "shop.json".
                if (fileName != id)
                {
                    continue;
                }

                try
                {
                    if (!TryGetUploadDocument(file, id, cachePath, serializerSettings, out uploadDocument))
                    {
                        continue;
                    }
                    if (uploadDocument.values == null)
                    {
                        throw new ArgumentNullException($"The 'values' field of the document '{uploadDocument.id}' is null. The extended ConfigData object must implement a 'values' field. Please check your implementation.");
                    }
                }
                catch (Exception e)
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.ParsingError, $"skipping local file '{file}' because of an exception while parsing:\n'{e.Message}'\n"));
                    continue;
                }
                // The break is reached only after a successful parse. A failed file hits the
                // continue above instead.
                break;
            }

            return uploadDocument;
        }

        /// <summary>
        /// Builds the id from name and version the same way GetDocumentAsync does, then reads only
        /// the in-memory cache.
        /// </summary>
        public ConfigDocument GetCachedDocument(string documentName, string version, Action<ErrorResponse> onError = null)
        {
            var id = ConfigUtils.GetDocumentID(documentName, version);
            if (!cachedDocuments.documents.TryGetValue(id, out var document))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.DocumentNotFound, $"could not find cached config doc by id '{id}'"));
            }

            return document;
        }

        public async Task<T> GetValueAsync<T>(string documentName, string version, string keyName, Action<ErrorResponse> onError = null) where T : class
        {
            var id = ConfigUtils.GetDocumentID(documentName, version);
            return await GetValueAsync<T>(id, keyName, onError);
        }

        public async Task<T> GetValueAsync<T>(string id, string keyName, Action<ErrorResponse> onError = null) where T : class
        {
            // The document is always rebuilt from disk with a zero span, not read from the cache.
            // A missing document triggers two errors: DocumentNotFound from GetDocumentAsync and
            // another one here.
            var document = await GetDocumentAsync(id, onError);
            if (document.id != id)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.DocumentNotFound, $"could not find config document '{id}'"));
                return null;
            }

            var result = default(T);
            //Check for convertis before searching in the dictionary
            if (conversionFunctions.ContainsKey(typeof(T)))
            {
                if (!document.keys.TryGetValue(keyName, out ConfigData data))
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.KeyNotFound, $"Could not find key '{keyName}' in document '{document.id}'"));
                    return null;
                }
                // The `as T` cast yields null if the converter returns an object of another type.
                result = conversionFunctions[typeof(T)](data) as T;
            }
            else
            {
                // On a miss the result stays at its default (null for a class) after the error is
                // reported.
                if (!document.TryGetValue(keyName, out result))
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.KeyNotFound, $"Could not find key '{keyName}' in document '{document.id}'"));
                }
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Builds the table only from contentBinary. The entry's content string is not used.
        /// </summary>
        private static CardDatabase.DataAccess.CardDataTable ConvertConfigToCardDataTable(ConfigData value)
        {
            return new CardDatabase.DataAccess.BytesCardDataTableProvider(value.contentBinary).GetCardDataTable();
        }
    }
}
