/*
 * Wraps the platform client's callback-based commerce calls so each returns a result and reports
 * errors through an optional onError. Purchases are guarded by idempotency keys saved in a JSON
 * file in the given directory, keyed by the serialized purchase dictionary, so retrying the same
 * purchase reuses its key. PurchaseCatalogAsync saves the key before polling and clears it once
 * the status leaves InProgress. The constructor starts a sweep that drops keys whose invoices
 * succeeded or failed. With a null or empty path, nothing is saved and each purchase gets a fresh
 * key.
 */
using ClientNetworking;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking.Models.Commerce;
using RainierClientSDK.source.Utils;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;
using RainierShopOffering = SharedLogicUtils.source.DataTypes.RainierShopOffering;
using ActionGroupType = SharedLogicUtils.source.DataTypes.Analytics.ActionGroupType;
using RainierPurchaseShopOfferingsResponse = SharedLogicUtils.source.Services.Query.Responses.RainierPurchaseShopOfferingsResponse;
using RainierContext = SharedLogicUtils.source.Services.Query.Contexts.RainierContext;
using Newtonsoft.Json;
using System.IO;

namespace RainierClientSDK.source.Commerce.Implementations
{
    public class PlatformCommerceService : ICommerceService
    {
        private readonly IClient client;
        private readonly string idempotencyKeysPath;
        private const string idempotencyKeysFileName = "idempotency-keys.json";

        private string idempotencyKeyFullPath => Path.Combine(idempotencyKeysPath, idempotencyKeysFileName);

        /// <summary>
        /// The sweep is async void, so the constructor does not wait for it; it can still be
        /// awaiting invoice statuses when the first purchase starts.
        /// </summary>
        public PlatformCommerceService(IClient client, string idempotencyKeysPath)
        {
            this.client = client;
            this.idempotencyKeysPath = idempotencyKeysPath;

            // Retrieve all saved idempotency keys and determine whether any of the purchases that were in progress
            // have completed. If they have completed then we can clear the idempotency key and create a new purchase.
            ClearIdempotencyKeysForAllCompletedPurchases();
        }

        /// <summary>
        /// Offerings are keyed by shopOfferingId, and Dictionary.Add throws on a repeated id. If
        /// only the error handler runs, onError gets the converted error and an empty dictionary is
        /// returned.
        /// </summary>
        public async Task<Dictionary<string, RainierShopOffering>> GetActiveShopOfferingsAsync(Action<ErrorResponse> onError)
        {
            var offerings = new Dictionary<string, RainierShopOffering>();

            await client.GetActiveShopOfferingsAsync(
                responseHandler: (sdk, message) =>
                {
                    foreach (var s in message.shopOfferingInfos)
                    {
                        offerings.Add(s.shopOfferingId, new RainierShopOffering
                        {
                            shopOfferingId = s.shopOfferingId,
                            creatorId = s.creatorId,
                            name = s.name,
                            description = s.description,
                            startTime = s.offerStartsOn,
                            endTime = s.offerEndsOn,
                            limited = s.limited,
                            limitCount = s.limitCount,
                            offeringData = s.offeringData,
                            priceData = s.priceData
                        });
                    }
                },
                errorHandler: (sdk, response, error) => { onError?.Invoke(InventoryServiceUtils.ToShared(error)); }
            );

            return offerings;
        }

        /// <summary>
        /// Sends one request for all offerings, then re-sends the same data with the same key every
        /// 2000 ms while the status is InProgress, at most five more times. For example,
        /// InProgress, InProgress, Succeeded ends after two retries and clears the key. Six
        /// InProgress responses in a row leave the key on disk and log a timeout, so a later
        /// identical purchase reuses it.
        /// </summary>
        public async Task<RainierPurchaseShopOfferingsResponse> PurchaseCatalogAsync(
            Dictionary<string, int> purchases,
            ActionGroupType actionGroupType,
            Action<ErrorResponse> onError)
        {
            var datum = new List<PurchaseRequestDatum>();

            foreach (var item in purchases)
            {
                datum.Add(new PurchaseRequestDatum(item.Key, item.Value));
            }

            var idempotencyKey = GetIdempotencyKey(purchases);
            var response = await CallPurchaseCatalogAsync(datum, idempotencyKey, actionGroupType, onError);            
            // Saved before polling so the key outlives an app that stops mid-purchase; after a
            // transport error the invoice id is null, because only the success handler sets it.
            SaveIdempotencyKey(purchases, idempotencyKey, response.invoiceId);

            var retries = 0;
            while (response.purchaseStatus == PurchaseStatus.InProgress.ToString() && retries < 5)
            {
                await Task.Delay(2000);
                response = await CallPurchaseCatalogAsync(datum, idempotencyKey, actionGroupType, onError);
                retries++;
            }

            // Any other status releases this key, including the null status left by a transport
            // error, and the sweep then rechecks the other saved invoices.
            if (response.purchaseStatus != PurchaseStatus.InProgress.ToString())
            {
                ClearIdempotencyKey(idempotencyKey);
                ClearIdempotencyKeysForAllCompletedPurchases();
            }
            else
            {
                Console.WriteLine($"Timed out '{response.purchaseStatus}': ({response.error}) '{response.message}'");
            }

            return response;
        }

        /// <summary>
        /// The success handler replaces this placeholder whole, so an error returns an empty count
        /// list after onError runs.
        /// </summary>
        public async Task<BatchPurchaseCountsResponse> GetPurchaseCountsAsync(BatchPurchaseCountsRequest shopOfferingIds, Action<ErrorResponse> onError)
        {
            var response = new BatchPurchaseCountsResponse(new List<PurchaseCountInfo>());
            await client.GetPurchaseCountsAsync(shopOfferingIds, new ResponseHandler<BatchPurchaseCountsResponse>(
                (sdk, message) => { response = message; }),
                (sdk, httpResponse, error) => { onError?.Invoke(InventoryServiceUtils.ToShared(error)); }
            );

            return response;
        }

        /// <summary>
        /// Makes one purchase call and turns whichever callback runs into a response. The error
        /// path stores the first service error code, or the failure code when the list is empty,
        /// and uses the error text as the message.
        /// </summary>
        private async Task<RainierPurchaseShopOfferingsResponse> CallPurchaseCatalogAsync(
            List<PurchaseRequestDatum> datum,
            string idempotencyKey,
            ActionGroupType actionGroupType,
            Action<ErrorResponse> onError)
        {
            var response = new RainierPurchaseShopOfferingsResponse();

            await client.PurchaseCatalogAsync(datum, idempotencyKey, new RainierContext() { actionGroupType = actionGroupType },
                responseHandler: (sdk, message) =>
                {
                    // A non-empty engineResponse is parsed as the whole response JSON. Otherwise
                    // status, message and invalid offerings are copied from the message, and a log
                    // line is written only when engineResponse is null rather than empty.
                    if (!string.IsNullOrEmpty(message.engineResponse))
                    {
                        response = JsonConvert.DeserializeObject<RainierPurchaseShopOfferingsResponse>(message.engineResponse);
                    }
                    else
                    {
                        if (message.engineResponse == null)
                        {
                            Console.WriteLine($"Engine response was unexpectedly null for message.invoiceId: {message.invoiceId}");
                        }

                        response.invalidShopOfferings = message.invalidShopOfferings;
                        response.message = message.message;
                        response.purchaseStatus = message.purchaseStatus.ToString();
                    }

                    response.invoiceId = message.invoiceId;

                    if (response.purchaseStatus == PurchaseStatus.Failed.ToString())
                    {
                        // This value corresponds to the service error code indicating that a purchase request failed.
                        response.error = 42036; 
                    }
                },
                errorHandler: (sdk, httpResponse, error) =>
                {
                    response.error = error.errors.Count > 0 ? error.errors[0].code : 42036; // 42036 is a our service's error code indicating that a purchase failed.
                    response.message = error.ToString();
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                }
            );

            return response;
        }

        // Idempotency

        private string GetIdempotencyKey(Dictionary<string, int> purchases)
        {
            // If we've made purchases that were unable to settle then we hang onto those idempotency keys so that
            // we can re-use them because otherwise we will initiated duplicate purchases that do not settle. We
            // want them to not settle the to be utilized throughout receipt validation.
            var defaultValue = Guid.NewGuid().ToString();
            // The lookup is by the exact JSON text of the purchase dictionary, e.g. {"offerA":2}.
            // The same items with another count or entry order form a different entry and keep the
            // new Guid. Reading also creates an empty file if none exists.
            var savedKeys = ReadIdempotencyKeysFromDisk();
            if (savedKeys != null)
            {
                var serializedDatum = JsonConvert.SerializeObject(purchases);
                if (savedKeys.ContainsKey(serializedDatum))
                {
                    defaultValue = savedKeys[serializedDatum].idempotencyKey;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Queries each saved invoice one at a time and marks only SUCCEEDED or FAILED ones. Other
        /// statuses keep their key, as do failed calls, since no error handler is passed. The
        /// snapshot read at the start is then written back without the marked entries.
        /// </summary>
        private async void ClearIdempotencyKeysForAllCompletedPurchases()
        {
            var savedKeys = ReadIdempotencyKeysFromDisk();
            if (savedKeys == null)
            {
                return;
            }

            var keysToClear = new List<string>();
            foreach (var purchaseKeyPair in savedKeys)
            {
                await client.GetInvoiceStatusAsync(purchaseKeyPair.Value.invoiceId,
                    responseHandler: (sdk, message) =>
                    {
                        if (message.status == "SUCCEEDED" || message.status == "FAILED")
                        {
                            keysToClear.Add(purchaseKeyPair.Value.idempotencyKey);
                        }
                    });
            }

            ClearIdempotencyKeys(keysToClear, savedKeys);
        }

        private void ClearIdempotencyKey(string idempotencyKey)
        {
            ClearIdempotencyKeys(new List<string> {idempotencyKey});
        }

        /// <summary>
        /// Re-reads the file so removal works on its current contents.
        /// </summary>
        private void ClearIdempotencyKeys(ICollection<string> idempotencyKeysToClear)
        {
            var savedKeys = ReadIdempotencyKeysFromDisk();
            
            ClearIdempotencyKeys(idempotencyKeysToClear, savedKeys);
        }

        /// <summary>
        /// Matches entries by their stored idempotency key, not by the serialized-purchase
        /// dictionary key. Names are collected first because a Dictionary cannot be changed while
        /// it is enumerated. The file is rewritten only when at least one entry was removed.
        /// </summary>
        private void ClearIdempotencyKeys(ICollection<string> idempotencyKeysToClear, Dictionary<string, PurchaseData> currentlySavedKeys)
        {
            if (idempotencyKeysToClear == null || idempotencyKeysToClear.Count == 0 || currentlySavedKeys == null || currentlySavedKeys.Count == 0)
            {
                return;
            }
            
            var kvpsToRemove = new List<string>();
            foreach (var currentlySavedKeyPair in currentlySavedKeys)
            {
                if (idempotencyKeysToClear.Contains(currentlySavedKeyPair.Value.idempotencyKey))
                {
                    kvpsToRemove.Add(currentlySavedKeyPair.Key);
                }
            }

            foreach (var removedKey in kvpsToRemove)
            {
                currentlySavedKeys.Remove(removedKey);
            }

            if (kvpsToRemove.Count > 0)
            {
                SaveIdempotencyKeysToDisk(currentlySavedKeys);
            }
        }
        
        // Kind of gross, but the JSON being saved is specifically a
        // mapping of serialized purchase data to idempotency key. Having
        // a custom data type for this dictionary felt cumbersome.
        private Dictionary<string, PurchaseData> ReadIdempotencyKeysFromDisk()
        {
            // Returns null when no path is set or the file cannot be read or parsed, and callers
            // take null as "do not track". A missing file is created holding an empty object, and
            // an empty dictionary is returned.
            if (!string.IsNullOrEmpty(idempotencyKeysPath))
            {
                if (!File.Exists(idempotencyKeyFullPath))
                {
                    var emptyData = new Dictionary<string, PurchaseData>();
                    SaveIdempotencyKeysToDisk(emptyData);
                    return emptyData;
                }

                try
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, PurchaseData>>(File.ReadAllText(idempotencyKeyFullPath));
                }
                catch (Exception ex)
                {
                    // Do nothing, if we're unable to deserialize this data into the struct then we're unable to determine
                    // which key to use.
                    return null;
                }
            }
            
            // Without a path the idempotency keys are not tracked.
            return null;
        }

        /// <summary>
        /// Rewrites the whole file: the entry for this exact purchase is added or replaced with the
        /// new key and invoice id. Nothing is saved when reading returned null.
        /// </summary>
        private void SaveIdempotencyKey(Dictionary<string, int> purchases, string idempotencyKey, string invoiceId)
        {
            var savedKeys = ReadIdempotencyKeysFromDisk();
            if (savedKeys == null)
            {
                return;
            }
            var serializedPurchaseDatum = JsonConvert.SerializeObject(purchases);
            savedKeys[serializedPurchaseDatum] = new PurchaseData {idempotencyKey = idempotencyKey, invoiceId = invoiceId};
            SaveIdempotencyKeysToDisk(savedKeys);
        }
        
        /// <summary>
        /// Creates the directory if needed, then writes the whole map as one JSON object. Its
        /// property names are serialized purchase dictionaries and its values are PurchaseData
        /// objects. Only IOException is caught and logged.
        /// </summary>
        private void SaveIdempotencyKeysToDisk(Dictionary<string, PurchaseData> idempotencyKeys)
        {
            if (!Directory.Exists(Path.GetDirectoryName(idempotencyKeyFullPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(idempotencyKeyFullPath));
            }
            
            var idempotencyKeysJsonString = JsonConvert.SerializeObject(idempotencyKeys);
            try
            {
                File.WriteAllText(idempotencyKeyFullPath, idempotencyKeysJsonString);
            }
            catch (IOException e)
            {
                Console.WriteLine($"failed to idempotency keys to disk because of exception '{e.Message}'");
            }
        }

        /// <summary>
        /// The value stored per purchase: the invoice the sweep polls and the key to reuse. The
        /// field names become the JSON property names in the file.
        /// </summary>
        private class PurchaseData
        {
            public string invoiceId;
            public string idempotencyKey;
        }
    }
}
