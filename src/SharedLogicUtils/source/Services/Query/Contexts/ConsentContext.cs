/*
 * Carries a list of consent entries to the query named in its constructor.
 */
using System.Collections.Generic;
using SharedLogicUtils.DataTypes.Consent;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class ConsentContext : RainierContext
    {
        public List<ConsentData> consent;

        public ConsentContext(string query) : base(query)
        {
        }
    }
}
