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

            var contracts = await consentQuery.GetContractsAsync(onError);

            return contracts;
        }
        
        public static async Task<bool> SetConsentAsync(List<ConsentData> pConsentData, Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
        {
            var result = await consentQuery.UpdateContractsAsync(pConsentData, onError);

            return result;
        }
    }
}
