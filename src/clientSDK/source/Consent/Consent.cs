/*
 * Static entry point that forwards consent reads and updates to a ConsentQuery. Setup must run
 * first, because it creates the ConsentQuery that both async methods use.
 */
using RainierClientSDK.Query;
using SharedLogicUtils.DataTypes.Consent;
using System;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Consent
{
    public static class Consent
    {
        private static ConsentQuery consentQuery;

        public static void Setup(IServiceQuery serviceQuery)
        {
            consentQuery = new ConsentQuery(serviceQuery);
        }

        public static async Task<List<ConsentData>> GetConsentAsync(Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
        {
            Console.WriteLine("CONSENT: GetConsentAsync Called");

            // Returns the query's own cached list, which the next fetch clears and refills.
            return await consentQuery.GetContractsAsync(onError);
        }
        
        public static async Task<bool> SetConsentAsync(List<ConsentData> pConsentData, Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
        {
            return await consentQuery.UpdateContractsAsync(pConsentData, onError);
        }
    }
}
