/*
 * Fetches configuration documents from a remote config service through IClient and keeps them in a
 * cache held in memory and on disk. The constructor loads saved documents from the cache
 * directory. Each fetch sends the cached revision of every requested id. On reply it either reuses
 * the cached document, when the service returns no data, or builds a new ConfigDocument from the
 * response; changed documents are then written back through ConfigUtils. The value getters fetch a
 * document first and then read one key, converting some types through a converter table keyed by
 * type. Most failures go to onError callbacks, and the cached getters read only the in-memory
 * cache.
 */
using ClientNetworking;
using ClientNetworking.Models.Config;
using CardDatabase.DataAccess;
using SharedLogicUtils.Config;
using SharedLogicUtils.Config.Models;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using SharedLogicUtils.Loading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.source.DeckValidation;
using SharedLogicUtils.source.Logging;

namespace RainierClientSDK.Config
{
	public class PlatformConfigLoader : IConfigLoader, IAsyncConfigDocLoader
	{
		private IClient client;
		private readonly string cachePath;
		private readonly ILogger logger;
		/// <summary>
		/// In-memory cache keyed by document id; it is filled by the constructor, updated after
		/// every fetch and reset by ClearCache.
		/// </summary>
		private ConfigDocumentList cachedDocuments = new ConfigDocumentList();
		/// <summary>
		/// A single JSON file in the cache directory, which the constructor deletes when it finds
		/// one; documents are otherwise read from the directory through ConfigUtils.
		/// </summary>
		private string oldCacheFile { get { return Path.Combine(cachePath, "config-cache.json"); } }

		/// <summary>
		/// Requested types that need decoding of a key's binary content; GetValueAsync and
		/// GetValuesAsync use the matching converter, and every other type is read through
		/// ConfigDocument.TryGetValue.
		/// </summary>
		private readonly Dictionary<Type, Func<ConfigData, object>> conversionFunctions = new Dictionary<Type, Func<ConfigData, object>>()
		{
			{ typeof(CardDataTable), ConvertConfigToCardDataTable },
			{ typeof(RulesFormatValidationData.ValidationData), ConvertConfigToRulesFormatValidation },
		};

		private static CardDataTable ConvertConfigToCardDataTable(ConfigData value) =>
			new BytesCardDataTableProvider(value.contentBinary).GetCardDataTable();

		private static RulesFormatValidationData.ValidationData ConvertConfigToRulesFormatValidation(ConfigData value) =>
			RulesFormatValidationData.GetValidationDataFromBytes(value.contentBinary);
		
		public PlatformConfigLoader(IClient client, string cachePath, ILogger logger)
		{
			this.client = client;
			this.cachePath = cachePath;
			this.logger = logger;
			
			// If the directory cannot be created, the constructor logs the error and returns
			// early, so cachedDocuments stays the empty list set by its initializer.
			if(!Directory.Exists(cachePath))
			{
				try
				{
					Directory.CreateDirectory(cachePath);
				}
				catch (IOException e)
				{
					logger?.Log($"failed to initialized LocalConfigLoader because path '{cachePath}' did not exist and could not be created. Exception: '{e.Message}'", LogFlag.Error);
					return;
				}
			}
			else if (File.Exists(oldCacheFile))
			{
				File.Delete(oldCacheFile);
			}
			
			cachedDocuments = ConfigUtils.LoadAllConfigsFromDisk(this.cachePath, logger);
		}

		public Dictionary<string, T> GetCachedValues<T>(string id, IReadOnlyCollection<string> keys, Action<ErrorResponse> onError = null) where T : class
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Lists the ids held in the in-memory cache, which is not necessarily every file in the
		/// cache directory.
		/// </summary>
		public List<string> GetCachedConfigList()
		{
			List<string> cachedConfigs = new List<string>();
			foreach(var doc in cachedDocuments.documents)
			{
				cachedConfigs.Add(doc.Key);
			}
			return cachedConfigs;
		}

		/// <summary>
		/// The directory is deleted recursively and then recreated, so later saves have a place to
		/// go; the in-memory list is cleared to match.
		/// </summary>
		public void ClearCache()
		{
			if(Directory.Exists(cachePath))
				Directory.Delete(cachePath, true);
			Directory.CreateDirectory(cachePath);
			cachedDocuments = new ConfigDocumentList();
		}
		
		/// <summary>
		/// Appends the fetched documents to the caller's docs list without clearing it, and reports
		/// problems through onError instead of throwing.
		/// </summary>
		public async Task GetDocumentsNonAllocAsync(List<string> configIDs, List<ConfigDocument> docs, Action<ErrorResponse> onError)
		{
			var requests = new List<ConfigDocumentGetRequest>();
			
			foreach (var id in configIDs)
			{
				// Each request carries the revision currently cached for its id, so the service
				// can tell which documents the client already holds.
				string currentRevision = ConfigUtils.GetCachedRevision(cachedDocuments, id);
				requests.Add(new ConfigDocumentGetRequest(id, currentRevision));
			}
			
			// Started before the call so both the success and the failure handler can log the
			// elapsed time.
			var sw = Stopwatch.StartNew();
			logger?.Log($"[{nameof(PlatformConfigLoader)}]: TID '{Thread.CurrentThread.ManagedThreadId}' " +
				$"Begin {nameof(GetDocumentsNonAllocAsync)} for documents '{string.Join(", ", configIDs)}'", LogFlag.Config);
			
			await client.GetConfigDocumentsAsync(requests,
				new ResponseHandler<ConfigDocumentGetMultipleResponse>((sdk, message) =>
			{
				logger?.Log($"[{nameof(PlatformConfigLoader)}]: TID '{Thread.CurrentThread.ManagedThreadId}' " +
					$"End {nameof(GetDocumentsNonAllocAsync)} " +
					$"for documents '{string.Join(", ", configIDs)}' with success after '{sw.Elapsed.TotalSeconds}' seconds", LogFlag.Config);
				
				// When the service returns no documents, nothing is added to docs, and only the
				// cache update of whatever docs already held runs afterwards.
				if (message.documents == null)
				{
					onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceNoDocs,
						$"Config service provided no config docs. Requested docs were: \n{string.Join("\n", configIDs)}"));
					return;
				}
				
				// A count mismatch is reported with the ids the response lacks, but processing
				// goes on, so the documents that did arrive are still added.
				if (configIDs.Count != message.documents.Count)
				{
					var missingConfigs = new List<string>();
					foreach (var id in configIDs)
					{
						if (!message.documents.ContainsKey(id))
							missingConfigs.Add(id);
					}
					
					onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceNoDocs,
						$"Config service provided some config docs. Missing configs were: \n{string.Join("\n", missingConfigs)}"));
				}
				
				foreach (var responseDoc in message.documents)
				{
					ConfigDocument newDoc = new ConfigDocument();
					
					// If Data is null, the document didn't change, so we pull from cache
					if (responseDoc.Value.data == null)
					{
						// A document the service says is unchanged but that is absent from the
						// cache is reported and skipped, so docs can hold fewer entries than were
						// requested.
						if(!cachedDocuments.documents.TryGetValue(responseDoc.Key, out newDoc))
						{
							onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceCacheMismatch,
								$"config service indicated that revision '{responseDoc.Value.revision}' is the latest but local cache has no document for '{responseDoc.Key}'"));
							continue;
						}
						else
							logger?.Log($"Config Document '{responseDoc.Key}' matched revision '{responseDoc.Value.revision}' and will be pulled from cache.", LogFlag.Config);
						
						docs.Add(newDoc);
					}
					else
					{
						newDoc = new ConfigDocument
						{
							id = responseDoc.Key,
							revision = responseDoc.Value.revision,
							keys = new Dictionary<string, ConfigData>()
						};
						
						// Copies each key's content; isBinary is true exactly when contentBinary
						// is non-null.
						foreach (var value in responseDoc.Value.data)
						{
							newDoc.keys.Add(value.Key,
								new ConfigData
								{
									contentType = value.Value.contentType,
									contentString = value.Value.contentString,
									contentBinary = value.Value.contentBinary,
									isBinary = value.Value.contentBinary != null
								});
						}
						
						docs.Add(newDoc);
					}
				}
			}), new ErrorHandler((sdk, response, error) =>
			{
				logger?.Log($"[{nameof(PlatformConfigLoader)}]: TID '{Thread.CurrentThread.ManagedThreadId}' " +
					$"End {nameof(GetDocumentsNonAllocAsync)} " +
					$"for documents '{string.Join(", ", configIDs)}' with failure after '{sw.Elapsed.TotalSeconds}' seconds\n" +
					error, LogFlag.Error);
				onError?.Invoke(error.ToShared());
			}));
			// Runs after the await, once a handler has filled docs, and passes every entry in
			// docs, including any the caller put there earlier, to the cache update.
			UpdateConfigCache(docs);
		}

		/// <summary>
		/// Turns a name and version into an id with ConfigUtils.GetDocumentID and delegates to the
		/// id overload.
		/// </summary>
		public async Task<ConfigDocument> GetDocumentAsync(string documentName, string version, Action<ErrorResponse> onError)
		{
			string id = ConfigUtils.GetDocumentID(documentName, version);
			return await GetDocumentAsync(id, onError);
		}
		public async Task<ConfigDocument> GetDocumentAsync(string id, TimeSpan span, Action<ErrorResponse> onError)
		{
			throw new NotImplementedException("client cannot request date from service");
		}

		public async Task<ConfigDocument> GetDocumentAsync(string id, Action<ErrorResponse> onError)
		{
			// This placeholder stays in doc when an error, an exception or a null response stops
			// the handler from assigning a real document, and the id check below then catches it.
			ConfigDocument doc = new ConfigDocument();

			string currentRevision = ConfigUtils.GetCachedRevision(cachedDocuments, id);

			var sw = Stopwatch.StartNew();
			try
			{
				logger?.Log($"[{nameof(PlatformConfigLoader)}]: TID '{Thread.CurrentThread.ManagedThreadId}' " +
					$"Begin GetConfigDocumentAsync for document '{id}'", LogFlag.Config);
				await client.GetConfigDocumentAsync(id, currentRevision, new ResponseHandler<ConfigDocumentGetResponse>((sdk, message) =>
				{
					logger?.Log($"[{nameof(PlatformConfigLoader)}]: TID '{Thread.CurrentThread.ManagedThreadId}' " +
						$"End GetConfigDocumentAsync " + $"for document '{id}' with success after '{sw.Elapsed.TotalSeconds}' seconds", LogFlag.Config);
					
					if (message == null)
					{
						onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceFailure,
							$"Get Config Document for doc '{id}' returned null response!"));
						return;
					}

					//If Data is null, the document didn't change, so we pull from cache
					if (message.data == null && currentRevision == message.revision)
					{
						if (!cachedDocuments.documents.TryGetValue(id, out doc))
						{
							onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceCacheMismatch,
								"config service indicated that revision '"
								+ currentRevision + "' is the latest but local cache has no document for '"
								+ id + "'"));
							return;
						}
						else
							logger?.Log($"Config Document '{id}' matched revision '{currentRevision}' and will be pulled from cache.", LogFlag.Config);
					}
					else
					{
						doc = new ConfigDocument
						{
							id = message.id,
							revision = message.revision,
							keys = new Dictionary<string, ConfigData>()
						};
						// The check is needed because this branch is also reached with null data
						// when the revision changed.
						if (message.data != null)
						{
							foreach (var value in message.data)
							{
								doc.keys.Add(value.Key,
									new ConfigData
									{
										contentType = value.Value.contentType,
										contentString = value.Value.contentString,
										contentBinary = value.Value.contentBinary,
										isBinary = value.Value.contentBinary != null,
									});
							}
						}
					}
					
				}), new ErrorHandler((sdk, response, error) =>
				{
					logger?.Log($"[{nameof(PlatformConfigLoader)}]: TID '{Thread.CurrentThread.ManagedThreadId}' " +
						$"End GetConfigDocumentAsync " + 
						$"for document '{id}' with failure after '{sw.Elapsed.TotalSeconds}' seconds\n" +
						error, LogFlag.Config);
					onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceFailure,
						$"Get Config Document for doc '{id}' failed!", error.ToShared()));
				}));
			}
			catch(Exception e)
			{
				logger?.Log($"[{nameof(PlatformConfigLoader)}]: TID '{Thread.CurrentThread.ManagedThreadId}' " +
						$"End GetConfigDocumentAsync " + 
						$"for document '{id}' with exception after '{sw.Elapsed.TotalSeconds}' seconds\n" +
						$"{e}", LogFlag.Config);
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceFailure, $"failed getting config doc '{id}' due to exception '{e}'"));
			}

			// A document whose id differs from the request, including the placeholder, is reported
			// and replaced by a fresh empty ConfigDocument, so it never reaches the cache.
			if (doc.id != id)
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceNoDocs, $"could not find document of id '{id}'"));

				return new ConfigDocument();
			}

			UpdateConfigCache(doc);
			return doc;
		}
		
		private void UpdateConfigCache(List<ConfigDocument> docs)
		{
			foreach (ConfigDocument doc in docs)
			{
				UpdateConfigCache(doc);
			}
		}
		
		/// <summary>
		/// The document is written to disk only when ConfigUtils.UpdateCache returns true.
		/// </summary>
		private void UpdateConfigCache(ConfigDocument doc)
		{
			if (ConfigUtils.UpdateCache(ref cachedDocuments, doc))
				ConfigUtils.SaveConfigToDisk(cachePath, doc, logger);
		}

		public Task<ConfigDocument> GetDocumentAsync(string documentName, string version, string dateTime, Action<ErrorResponse> onError)
		{
			throw new NotImplementedException("client cannot request date from service");
		}

		/// <summary>
		/// Reads only the in-memory cache with no network call; on a miss it reports an error and
		/// still returns whatever TryGetValue left in document.
		/// </summary>
		public ConfigDocument GetCachedDocument(string documentName, string version, Action<ErrorResponse> onError)
		{
			string id = ConfigUtils.GetDocumentID(documentName, version);

			if (!cachedDocuments.documents.TryGetValue(id, out ConfigDocument document))
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceNoDocs,
					"could not find cached config doc by id '" + id + "'"));
			}

			return document;
		}

		public ConfigDocument GetCachedDocument(string id, Action<ErrorResponse> onError)
		{
			if (!cachedDocuments.documents.TryGetValue(id, out ConfigDocument document))
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceNoDocs,
					"could not find cached config doc by id '" + id + "'"));
			}

			return document;
		}

		public async Task<T> GetValueAsync<T>(string documentName, string version, string keyName, Action<ErrorResponse> onError) where T : class
		{
			string id = ConfigUtils.GetDocumentID(documentName, version);
			return await GetValueAsync<T>(id, keyName, onError);
		}

		/// <summary>
		/// Fetches the document over the network, which also refreshes the cache, and then reads a
		/// single key. An unknown document, a missing key or a converter exception each lead to
		/// onError and a default result.
		/// </summary>
		public async Task<T> GetValueAsync<T>(string id, string keyName, Action<ErrorResponse> onError) where T : class
		{
			var doc = await GetDocumentAsync(id, onError);

			if (doc.id != id)
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceNoDocs, $"could not find config document '{id}'"));
				return default;
			}

			var configValue = default(T);
			if(conversionFunctions.ContainsKey(typeof(T)))
			{
				if (doc.keys.TryGetValue(keyName, out ConfigData configData))
				{
					try
					{
						// The converter's object is cast with as, so a result of another type
						// yields null instead of an exception.
						configValue = conversionFunctions[typeof(T)](configData) as T;				
					}
					catch(Exception e) 
					{
						onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.CardDataError,
							$"Exception when calling custom conversion function <{typeof(T).Name}>: '{id}'\n{e}"));
						return default;
					}
				}
				else
					onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.KeyNotFound, $"could not find key '{keyName}' in document '{id}'"));
			}
			else
				doc.TryGetValue(keyName, out configValue, onError);
			
			return configValue;
		}

		public async Task<Dictionary<string, T>> GetValuesAsync<T>(List<string> configIDs, string sameKey, Action<ErrorResponse> onError) where T : class
		{
			// Maps every id to the same key. A repeated id in configIDs makes ToDictionary throw.
			var configIDKeyMap = configIDs.ToDictionary(input => input, input => sameKey);
			return await GetValuesAsync<T>(configIDKeyMap, onError);
		}
		
		/// <summary>
		/// Fetches all documents in one batched request, then reads each document's own key.
		/// Documents the service did not return have no entry in the result.
		/// </summary>
		public async Task<Dictionary<string, T>> GetValuesAsync<T>(Dictionary<string, string> configIDKeyMap, Action<ErrorResponse> onError) where T : class
		{
			var docs = new List<ConfigDocument>(configIDKeyMap.Keys.Count);
			await GetDocumentsNonAllocAsync(configIDKeyMap.Keys.ToList(), docs, onError);
			
			var results = new Dictionary<string, T>();
			foreach (var doc in docs)
			{
				var configValue = default(T);
				if(conversionFunctions.ContainsKey(typeof(T)))
				{
					if (doc.keys.TryGetValue(configIDKeyMap[doc.id], out ConfigData configData))
					{
						try
						{
							// A converter exception here is reported but does not stop the loop,
							// so that document's entry is added with a default value.
							configValue = conversionFunctions[typeof(T)](configData) as T;				
						}
						catch(Exception e) 
						{
							onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.CardDataError,
								$"Exception when calling custom conversion function <{typeof(T).Name}>: '{doc.id}'\n{e}"));
						}
					}
					else
						onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.KeyNotFound, $"could not find key '{configIDKeyMap[doc.id]}' in document '{doc.id}'"));
				}
				else
					doc.TryGetValue(configIDKeyMap[doc.id], out configValue, onError);
				
				results.Add(doc.id, configValue);
			}
			
			return results;
		}
		
		/// <summary>
		/// Reads from the in-memory cache only. A missing key is reported as a cache mismatch and
		/// the default value is returned.
		/// </summary>
		public T GetCachedValue<T>(string id, string keyName, Action<ErrorResponse> onError = null) where T : class
		{
			var doc = GetCachedDocument(id, onError);
			if (!doc.TryGetValue(keyName, out T value))
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessageType.ConfigServiceCacheMismatch,
					$"Could not find key '{keyName}' in document '{id}'"));
			}

			return value;
		}
	}
}
