/*
 * Returns a list of ConsentData records alongside the inherited error and message fields.
 */
using System.Collections.Generic;
using SharedLogicUtils.DataTypes.Consent;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class ConsentResponse : RainierResponse
    {
        public List<ConsentData> consentDataCollection;
    }
}
