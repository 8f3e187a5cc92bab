/*
 * Fetches and updates consent contracts through IServiceQuery and keeps the last fetched set in an
 * in-memory list. GetContractsAsync refills that list from the get-consent response.
 * UpdateContractsAsync sends update-consent and reports success as a bool without touching the
 * cache. GetCachedContracts and CacheContracts copy the cache out to, and in from, caller
 * collections.
 */
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using RainierClientSDK.source.Wallet;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.DataTypes.Consent;
using SharedLogicUtils.source.DataTypes.Platform;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Consent
{
    public class ConsentQuery
    {
        private readonly IServiceQuery serviceQuery;

        private List<ConsentData> contractCache;

        public ConsentQuery(IServiceQuery serviceQuery)
        {
            this.serviceQuery = serviceQuery;

            contractCache = new List<ConsentData>();
        }
        
        /// <summary>
        /// The caller's list is cleared before the copy, so any entries it held are lost.
        /// Afterwards it stays a separate list from the cache.
        /// </summary>
        public void GetCachedContracts(ref List<ConsentData> reference)
        {
            reference.Clear();
            reference.AddRange(contractCache);
        }

        public void CacheContracts(ConsentData[] reference)
        {
            contractCache.Clear();
            contractCache.AddRange(reference);
        }

        public async Task<List<ConsentData>> GetContractsAsync(Action<ErrorResponse> onError)
        {
            var serviceResponse =
                await serviceQuery.SelectQueryAsync<ConsentContext, ConsentResponse>(
                    new ConsentContext("get-consent"), response =>
                    {
                        onError?.Invoke(response);
                    });


            // The cache is cleared before the response is read, and the same list object is
            // returned. A caller keeping that list sees it change on later fetches.
            contractCache.Clear();

            List<ConsentData> list = serviceResponse.consentDataCollection;
            contractCache.AddRange(list);
            
            return contractCache;
        }

        public async Task<bool> UpdateContractsAsync(List<ConsentData> pConsentData, Action<ErrorResponse> onError)
        {
            var serviceResponse = await serviceQuery.SelectQueryAsync<ConsentContext, ConsentResponse>(
                                          new ConsentContext("update-consent")
                                          {
                                              consent = pConsentData
                                          },
                                          errorResponse => { onError?.Invoke(errorResponse); });

            // CheckHasErrors, given the same onError, decides whether false is returned.
            // contractCache is left as it was either way.
            if (QueryUtils.CheckHasErrors(serviceResponse, onError))
            {
                return false;
            }

            return true;
        }
    }
}
