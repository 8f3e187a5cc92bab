/*
 * Builds and splits config document ids of the form name_version. It also reads and writes two
 * disk caches: a folder with one JSON file per document, and a single JSON file holding a whole
 * ConfigDocumentList. The load paths log or print unreadable input and skip it instead of
 * throwing, returning an empty list when nothing can be read. UpdateCache and GetCachedRevision
 * work on the in-memory list and use revision strings to decide whether a cached document is
 * current.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SharedLogicUtils.Config.Models;
using SharedLogicUtils.source.Logging;

namespace SharedLogicUtils.Config
{
    public static class ConfigUtils
    {
        private const string DocumentFileExtension = ".json";

        // "set-manifest", "0.0" -> "set-manifest_0.0"
        public static string GetDocumentID(string documentName, string version)
        {
            return $"{documentName}_{version}";
        }

        // "set-manifest_0.0" -> ("set-manifest", "0.0"); an id without a version suffix -> (id, null)
        public static (string, string) SplitDocumentNameAndVersion(string documentNameAndVersion)
        {
            // LastIndexOf keeps underscores inside the name: "a_b_1.0" splits into ("a_b", "1.0");
            // separator > 0 rejects an id whose only '_' is its first character.
            int separator = documentNameAndVersion.LastIndexOf('_');
            if (separator > 0)
            {
                string version = documentNameAndVersion.Substring(separator + 1);
                // Only digits and dots count as a version, so "deck_box" stays whole as
                // ("deck_box", null).
                if (version.Length > 0 && version.All(c => char.IsDigit(c) || c == '.'))
                {
                    return (documentNameAndVersion.Substring(0, separator), version);
                }
            }
            return (documentNameAndVersion, null);
        }

        // the card database document of a set in a locale, e.g. "set1-card-database-en-US_0.0"
        public static string GetCardDatabaseID(string setName, string locale)
        {
            return GetDocumentID($"{setName}-card-database-{locale}", "0.0");
        }

        // The per-document cache folder of the platform loader: one "<id>.json" per document.
        public static ConfigDocumentList LoadAllConfigsFromDisk(string cachePath, ILogger logger)
        {
            var docs = new ConfigDocumentList();
            // A missing folder is not an error; it reads as an empty cache.
            if (!Directory.Exists(cachePath))
            {
                return docs;
            }

            foreach (string file in Directory.GetFiles(cachePath, "*" + DocumentFileExtension))
            {
                // Only I/O, JSON and access errors are caught; that file is skipped and the loop
                // goes on with the rest.
                try
                {
                    var doc = JsonConvert.DeserializeObject<ConfigDocument>(File.ReadAllText(file));
                    // Documents without an id are dropped; when two files share an id, the one
                    // read later replaces the earlier.
                    if (!string.IsNullOrEmpty(doc.id))
                    {
                        docs.documents[doc.id] = doc;
                    }
                }
                catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
                {
                    logger?.Log($"skipping cached config file '{file}': {e.Message}", LogFlag.Config);
                }
            }
            return docs;
        }

        public static void SaveConfigToDisk(string cachePath, ConfigDocument doc, ILogger logger)
        {
            string file = Path.Combine(cachePath, doc.id + DocumentFileExtension);
            try
            {
                // Creates the folder on first save; a failed write is only logged, leaving the
                // document uncached.
                Directory.CreateDirectory(cachePath);
                File.WriteAllText(file, JsonConvert.SerializeObject(doc));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                logger?.Log($"could not cache config document '{doc.id}' to '{file}': {e.Message}", LogFlag.Config);
            }
        }

        // The single-file cache of the local loader; an empty list when there is no (readable) file yet.
        public static ConfigDocumentList LoadFromDisk(string cacheFile)
        {
            try
            {
                if (File.Exists(cacheFile))
                {
                    var docs = JsonConvert.DeserializeObject<ConfigDocumentList>(File.ReadAllText(cacheFile));
                    // A file holding JSON null or no documents map falls through to a fresh empty
                    // list.
                    if (docs?.documents != null)
                    {
                        return docs;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
            {
                Console.WriteLine($"ignoring unreadable config cache '{cacheFile}': {e.Message}");
            }
            return new ConfigDocumentList();
        }

        public static void SaveToDisk(string cacheFile, ConfigDocumentList docs)
        {
            // Unlike the other helpers here, this write catches nothing, so I/O errors reach the
            // caller.
            File.WriteAllText(cacheFile, JsonConvert.SerializeObject(docs));
        }

        public static string GetCachedRevision(ConfigDocumentList docs, string id)
        {
            // Null for a missing list, missing map or unknown id.
            if (docs?.documents != null && docs.documents.TryGetValue(id, out ConfigDocument doc))
            {
                return doc.revision;
            }
            return null;
        }

        // Puts doc in the cache; true when that changed the cache (new document or new revision), so it should be saved.
        public static bool UpdateCache(ref ConfigDocumentList docs, ConfigDocument doc)
        {
            // A null cache becomes a new list, handed back to the caller through ref.
            if (docs == null)
            {
                docs = new ConfigDocumentList();
            }

            // Locking the list object keeps the revision check and the write together for
            // concurrent calls on the same list.
            lock (docs)
            {
                // Same id and same revision means no change: cached "3" with incoming "3" returns
                // false, while incoming "4" replaces it and returns true.
                if (docs.documents.TryGetValue(doc.id, out ConfigDocument cached) && cached.revision == doc.revision)
                {
                    return false;
                }
                docs.documents[doc.id] = doc;
                return true;
            }
        }
    }
}
