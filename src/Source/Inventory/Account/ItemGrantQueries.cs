using System;
using System.Threading.Tasks;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.source.Inventory.Account
{
    /// <summary>
    /// Grants starting items to a new account. Set names and deck definitions read from config are
    /// sent with the request.
    /// </summary>
    public class ItemGrantQueries
    {
        private readonly IServiceQuery serviceQuery;
        private readonly IConfigLoader configLoader;

        public ItemGrantQueries(IServiceQuery serviceQuery, IConfigLoader configLoader)
        {
            this.serviceQuery = serviceQuery;
            this.configLoader = configLoader;
        }

        /// <summary>
        /// Requests the item grants for a new account, errors are passed to onError
        /// </summary>
        /// <param name="onError">On error.</param>
        public async Task<ItemGrantResponse> GrantsNewAccountAsync(Action<ErrorResponse> onError)
        {
            // Tagged ACCOUNT so the grant is grouped as an account action.
            ItemGrantContext context = new ItemGrantContext(query: "account-setup-grant-new-account-items")
            {
                actionGroupType = ActionGroupType.ACCOUNT
            };
            
            //if banner set not found this will explode
            // but also means there is banner sets to grant on new accounts
            string[] sets = await QueryUtils.GetSetNamesAsync(configLoader, onError);
            context.setNames.AddRange(sets);
            
            // Both config lookups finish before the query is sent, and their results are appended
            // to the context's own lists.
            var deckDefinitions = await QueryUtils.GetDeckDefinitionNamesAsync(configLoader, onError);
            context.deckConfigs.AddRange(deckDefinitions);
            
            var response = await serviceQuery.SelectQueryAsync<ItemGrantContext, ItemGrantResponse>(context, (errorResponse) =>
            {
                onError?.Invoke(errorResponse);
            });
            
            //do nothing with item data yet
            QueryUtils.CheckHasErrors(response, onError);
            // The error check only reports to onError and its result is ignored. The response
            // comes back even with errors, so the caller must inspect it.
            return response;
        }
    }
}
