using Newtonsoft.Json;
using RainierClientSDK.Inventory.Models;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace RainierClientSDK.Inventory
{
    /// <summary>
    /// Caches collections of type T in memory, tracks which ids have unsent changes, and keeps
    /// those changes in a JSON file so they survive a restart. There is one file per T, named from
    /// the lowercased type name; for example, a T named DeckInfo uses unsaved-deckinfo.json.
    /// </summary>
    public class CollectionHelper<T> where T : ICollectionObject, new()
    {
        private readonly string unsavedCollectionsPath;
        /// <summary>
        /// Ids with this prefix are assigned locally before the service has issued a real id. A
        /// dirty temp id with no cache entry is never sent for deletion.
        /// </summary>
        private const string tempPrefix = "temp-";
        private string unsavedCollectionsFilename
        {
            get
            {
                return Path.Combine(unsavedCollectionsPath, $"unsaved-{typeof(T).Name.ToLower()}.json");
            }
        }

        /// <summary>
        /// A dirty id that has a cache entry means create or update on save. A dirty id without a
        /// cache entry means delete.
        /// </summary>
        protected readonly HashSet<string> dirtyCollections = new HashSet<string>();
        protected readonly Dictionary<string, T> cachedCollections = new Dictionary<string, T>();
        // locks use on the dirtyCollections and cachedCollections
        protected readonly object cacheLock = new object();

        protected IInventoryService inventoryService;
        internal ICollectionService CollectionService
        {
            get
            {
                return collectionService;
            }
        }
        protected ICollectionService collectionService;
        protected readonly ILogger logger;

        internal CollectionHelper(IInventoryService inventoryService, ICollectionService collectionService, string unsavedCollectionsPath, ILogger logger)
        {
            this.inventoryService = inventoryService;
            this.collectionService = collectionService;
            this.unsavedCollectionsPath = unsavedCollectionsPath;
            this.logger = logger;
        }

        /// <summary>
        /// load the unsaved collections from disk into memory allowing for unsaved changes due to being offline
        /// should be called straight after creating the object before interacting with the class
        /// </summary>
        public virtual void LoadFromDisk(Action<ErrorResponse> onError)
        {
            // The file is read outside the lock. Dictionary.Add throws on a repeated id, so this
            // must run before anything else fills the cache, and the file must not repeat an id.
            List<T> unsavedCollections = ReadUnsavedCollectionsFromDisk(onError);

            lock (cacheLock)
            {
                foreach (T unsavedCollection in unsavedCollections)
                {
                    // Entries with an empty id are reported as 42020 and skipped; the rest still
                    // load.
                    if (string.IsNullOrEmpty(unsavedCollection.collectionID))
                    {
                        onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42020, "failed to load collection from disk because the id is empty."));
                    }
                    else
                    {
                        dirtyCollections.Add(unsavedCollection.collectionID);
                        cachedCollections.Add(unsavedCollection.collectionID, unsavedCollection);
                    }
                }
            }
        }

        /// <summary>
        /// delete the unsaved Collections files on the disk
        /// </summary>
        public void DeleteUnsavedCollectionsOnDisk(Action<ErrorResponse> onError)
        {
            // A missing file means nothing is pending, so it is not an error.
            if (!File.Exists(unsavedCollectionsFilename))
            {
                return;
            }

            try
            {
                File.Delete(unsavedCollectionsFilename);
            }
            catch (IOException e)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42013, $"could not delete unsaved collection at '{unsavedCollectionsFilename}' because '{e}'"));
            }
        }

        /// <summary>
        /// write the unsaved collections in memory to disk in json format in case we are restarted or crash
        /// </summary>
        public bool WriteUnsavedCollectionsToDisk(Action<ErrorResponse> onError)
        {
            // Errors are gathered into localError while the lock is held and reported once after
            // it is released, so onError never runs under cacheLock. Dirty ids with no cache entry
            // (pending deletes) are reported as 42010 and are not written.
            List<T> unsavedCollections = new List<T>();
            ErrorResponse localError = new ErrorResponse();
            lock (cacheLock)
            {
                foreach (string dirtyCollectionID in dirtyCollections)
                {
                    if (!cachedCollections.ContainsKey(dirtyCollectionID))
                    {
                        ErrorResponseUtils.GetErrorResponse(42010, "failed to write unsaved collection '" + dirtyCollectionID + "' because it does not exist in the cache.", localError);
                    }
                    else
                    {
                        unsavedCollections.Add(cachedCollections[dirtyCollectionID]);
                    }
                }
            }
            if (localError.errors.Count > 0 && onError != null)
            {
                onError(localError);
            }

            return WriteCollectionsToDisk(unsavedCollections, onError);
        }

        private bool WriteCollectionsToDisk(List<T> collections, Action<ErrorResponse> onError)
        {
            // The whole file is replaced on each write; an empty list writes "[]". The directory
            // is created on demand.
            if (string.IsNullOrEmpty(unsavedCollectionsPath))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42013, "Cannot save to a null or empty directory"));
                return false;
            }

            string collectionsJson = JsonConvert.SerializeObject(collections);
            try
            {
                if (!Directory.Exists(unsavedCollectionsPath))
                {
                    Directory.CreateDirectory(unsavedCollectionsPath);
                }
                File.WriteAllText(unsavedCollectionsFilename, collectionsJson);
                return true;
            }
            catch (AccessViolationException e)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42012, $"failed to write unsaved collections to disk because '{e}'"));
                return false;
            }
            catch (IOException e)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42013, $"failed to write unsaved collections to disk because '{e}'"));
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42012, $"failed to write unsaved collections to disk because '{e}'"));
                return false;
            }
        }

        protected List<T> ReadUnsavedCollectionsFromDisk(Action<ErrorResponse> onError)
        {
            List<T> unsavedCollections = new List<T>();
            // No file yields an empty list. A read or parse failure is reported and also yields
            // the empty list.
            if (!File.Exists(unsavedCollectionsFilename))
            {
                return unsavedCollections;
            }
            
            try
            {
                string collectionJson = File.ReadAllText(unsavedCollectionsFilename);
                unsavedCollections = JsonConvert.DeserializeObject<List<T>>(collectionJson);
                return unsavedCollections;
            }
            catch (AccessViolationException e)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42012, $"failed to read unsaved collections from disk because '{e}'"));
                return unsavedCollections;
            }
            catch (IOException e)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42013, $"failed to read unsaved collections from disk because '{e}'"));
                return unsavedCollections;
            }
            catch (UnauthorizedAccessException e)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42012, $"failed to read unsaved collections from disk because '{e}'"));
                return unsavedCollections;
            }
            catch (JsonException e)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42013, $"failed to read unsaved collections from disk because '{e}'"));
                return unsavedCollections;
            }
        }

        /// <summary>
        /// saves any dirty collections or unsaved collections to the backend service.  If some fail to send then they will be written to memory.
        /// </summary>
        public virtual async Task<bool> SaveCollectionsAsync(Action<ErrorResponse> onError)
        {
            // Saves in this order: read the disk copy, fetch the server list, snapshot the dirty
            // ids and cache, send creates, updates and deletes, re-mark failures as dirty, then
            // rewrite the disk file.
            HashSet<string> failedToSaveCollections = new HashSet<string>();
            List<T> diskCollections = ReadUnsavedCollectionsFromDisk(onError);

            // This server list decides create versus update: an id absent from it is created.
            ConcurrentDictionary<string, CollectionData> collections = await collectionService.GetCollectionsAsync(inventoryService, (response) =>
            {
                onError?.Invoke(response);
            });

            HashSet<string> dirtyCollectionsCopy;
            Dictionary<string, T> cachedCollectionsCopy;
            
                // The snapshotted ids are cleared from the dirty set at once. Edits made during
                // the awaits below mark ids dirty again, so they are kept for the next save
                // instead of being lost.
                lock (cacheLock) // modifying the dirtyCollections hashSet so use the lock
                {
                    dirtyCollectionsCopy = new HashSet<string>(dirtyCollections);
                    cachedCollectionsCopy = new Dictionary<string, T>(cachedCollections);
                    dirtyCollections.ExceptWith(dirtyCollectionsCopy);
                }
            foreach (string id in dirtyCollectionsCopy)
            {
                if (cachedCollectionsCopy.ContainsKey(id))
                {
                    T collectionObject = cachedCollectionsCopy[id];
                    if (!collections.ContainsKey(collectionObject.collectionID)) // doesn't exist. We should create it
                    {
                        CollectionData collectionData = collectionObject.ToData();

                        bool success = true;
                        // Failure is known only through the error callback; the returned data is
                        // not checked for it.
                        CollectionData returnedCollection = await collectionService.CreateCollectionAsync(inventoryService, collectionData, (response) =>
                        {
                            onError?.Invoke(response);
                            success = false;
                        });

                        if (!success)
                        {
                            failedToSaveCollections.Add(id);
                        }
                        else
                        {
                            // After a create, the object takes the service's id and the cache
                            // entry is moved from the old key to the new one.
                            string previousCollectionID = collectionObject.collectionID;
                            collectionObject.collectionID = returnedCollection.id;

                            lock (cacheLock)
                            {
                                cachedCollections.Remove(previousCollectionID);
                                if (cachedCollections.ContainsKey(returnedCollection.id))
                                {
                                    logger?.Log(returnedCollection.id + " already exists in cachedCollections. Overwriting collection", LogFlag.CollectionsChanged);
                                }
                                cachedCollections[returnedCollection.id] = collectionObject;
                            }

                            // Iterates backwards so RemoveAt does not skip the next element.
                            // Removing the old id from the disk copy stops the next load from
                            // creating the collection a second time.
                            for (int i = diskCollections.Count - 1; i >= 0; i--)
                            {
                                if (diskCollections[i].collectionID == previousCollectionID)
                                {
                                    diskCollections.RemoveAt(i);
                                }
                            }
                        }
                    }
                    else // already exists. we should update it.
                    {
                        // The count is raised before ToData so the sent data carries it. It is
                        // raised on every attempt, including ones that fail.
                        if (collectionObject.metadataTag == "deck")
                        {
                            // update iteration count
                            (collectionObject as SharedSDKUtils.DeckInfo).IterationCount++;
                        }

                        CollectionData collectionData = collectionObject.ToData();
                        if (!await collectionService.UpdateCollectionAsync(inventoryService, collectionData, onError))
                        {
                            failedToSaveCollections.Add(id);
                        }
                    }
                }
                else if (!id.StartsWith(tempPrefix)) // don't delete temp collections. This is used for the deck build phase
                {
                    if (!await collectionService.DeleteCollectionAsync(inventoryService, id, onError))
                    {
                        failedToSaveCollections.Add(id);
                    }
                }
            }

            // mark the collections that failed to save dirty again
                lock (cacheLock)
                {
                    dirtyCollections.UnionWith(failedToSaveCollections);
                }

            // Rewrites what was on disk minus the collections created in this pass; updated ones
            // stay in the file.
            WriteCollectionsToDisk(diskCollections, onError);

            // True only when nothing is dirty, including ids marked dirty while the save was
            // running.
            return dirtyCollections.Count == 0;
        }

        /// <summary>
        /// get the cached collections without doing a request through the backend service.  Useful for displaying the list of collections locally
        /// or if there is no internet connection but you want the last known collections
        /// </summary>
        public void GetCachedCollections(ref Dictionary<string, T> reference)
        {
            // Clears the target first, so the result holds only cached entries.
            reference.Clear();
            lock (cacheLock)
            {
                foreach (KeyValuePair<string, T> pair in cachedCollections)
                {
                    reference.Add(pair.Key, pair.Value);
                }
            }
        }

        public bool TryGetCachedCollection(string collectionID, out T collectionObject)
        {
            lock (cacheLock)
            {
                return cachedCollections.TryGetValue(collectionID, out collectionObject);
            }
        }

        /// <summary>
        /// get the collections from the backend service (including unsaved collections)
        /// </summary>
        /// <param name="reference">output the collections into this reference in case the list gets too long for the gc to keep up</param>
        /// <param name="forceUpdate">ignore the cache and get the collections from the service instead.  Will also update the cache with the ones returned from the server</param>
        public virtual async Task<Dictionary<string, T>> GetCollectionsAsync(Dictionary<string, T> reference, Action<ErrorResponse> onError, bool forceUpdate = false)
        {
            // first check to see if we are already cached
            lock (cacheLock)
            {
                // An empty cache always goes to the service, even without forceUpdate.
                if (cachedCollections.Count > 0 && !forceUpdate)
                {
                    // GetCachedCollections takes cacheLock again; Monitor locks are reentrant, so
                    // this nested call does not deadlock.
                    GetCachedCollections(ref reference);
                    return reference;
                }
            }

            // not cached so we need to get the collections from the service
            ConcurrentDictionary<string, CollectionData> newCollections = await collectionService.GetCollectionsAsync(inventoryService, onError, forceUpdate);

            logger?.Log($"received {newCollections.Count} collections", LogFlag.Info);

            lock (cacheLock)
            {
                //for each new collection
                foreach (KeyValuePair<string, CollectionData> pair in newCollections)
                {
                    //check to see if it exists
                    T newCollectionObject = new T();
                    // For an id already cached, the local data is kept and only
                    // serverAuthoritativeMetadata is taken from the server, so local edits are not
                    // overwritten.
                    if (cachedCollections.TryGetValue(pair.Key, out T collectionObject))
                    {
                        // if it exists we should replace it in the cached (because we downloaded newer data from the service)
                        CollectionData collectionData = collectionObject.ToData();
                        collectionData.serverAuthoritativeMetadata = pair.Value.serverAuthoritativeMetadata;
                        cachedCollections[pair.Key] = (T)newCollectionObject.FromData(collectionData, onError);
                    }
                    // if it's metadataTag matches our T.metadataTag then cache it
                    else if (!string.IsNullOrEmpty(pair.Value.metadata) && !dirtyCollections.Contains(pair.Key))
                    {
                        string type = pair.Value.metadata.Split(',')[0];
                        if (type == newCollectionObject.metadataTag)
                        {
                            newCollectionObject = (T)newCollectionObject.FromData(pair.Value, onError);
                            cachedCollections.Add(pair.Key, newCollectionObject);
                        }
                    }
                    // if it doesn't have a metadata then we don't want to cache it.  We don't want to delete it just keep it around
                }
            }
            // then write the contents of the cache into the reference
            GetCachedCollections(ref reference);
            return reference;
        }

        /// <summary>
        /// add or update a collection into the cache. When this collection is sent to the service it will overwrite whatever else exists at the backend service
        /// </summary>
        /// <param name="collectionObject">has to have its collectionID set</param>
        public virtual void UpdateCollection(T collectionObject, Action<ErrorResponse> onError)
        {
            // An empty id gets "temp-" plus a new Guid, written onto the object so the caller sees
            // it. An existing entry under that id is replaced.
            if (string.IsNullOrEmpty(collectionObject.collectionID))
            {
                collectionObject.collectionID = tempPrefix + Guid.NewGuid().ToString();
            }
            lock (cacheLock)
            {
                if (dirtyCollections.Contains(collectionObject.collectionID) == false)
                {
                    dirtyCollections.Add(collectionObject.collectionID);
                }
                cachedCollections[collectionObject.collectionID] = collectionObject;
            }
        }

        /// <summary>
        /// mark a collection to be deleted from the backend service
        /// </summary>
        /// <param name="collectionObject">has to have its collectionID set</param>
        public void DeleteCollection(T collectionObject, Action<ErrorResponse> onError = null)
        {
            // Marking the id dirty while removing it from the cache is what makes the next save
            // send a delete.
            if (string.IsNullOrEmpty(collectionObject.collectionID))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42020, "failed to mark collection for delete because the id was null"));
                return;
            }
            lock (cacheLock)
            {
                if (dirtyCollections.Contains(collectionObject.collectionID) == false)
                {
                    dirtyCollections.Add(collectionObject.collectionID);
                }
                cachedCollections.Remove(collectionObject.collectionID);
            }
        }

        /// <summary>
        /// clear out the memory cache of the collections
        /// </summary>
        public void ClearCache()
        {
            // Also drops pending changes that were not sent; the file on disk is left as it is.
            lock (cacheLock)
            {
                cachedCollections.Clear();
                dirtyCollections.Clear();
            }
        }

        /// <summary>
        /// Query if a collection has changes that we haven't sent to BE
        /// </summary>
        /// <param name="collectionID">collection to query for changes</param>
        public bool IsCollectionDirty(string collectionID)
        {
            lock (cacheLock)
            {
                return dirtyCollections.Contains(collectionID);
            }
        }
    }
}
