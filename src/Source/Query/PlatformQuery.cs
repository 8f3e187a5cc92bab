/*
 * Wraps an IClient so that currency, user data, profile data and query calls become awaitable
 * methods that return a value. Each method passes the client a success handler, which writes the
 * result into a captured local, and an error handler, which reports through onError. After the
 * await it returns that local. If no handler set the local, the caller gets the method's starting
 * value: default, -1, or an empty result object.
 */
using Newtonsoft.Json;
using RainierClientSDK.source.Utils;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using ClientNetworking;
using source = SharedLogicUtils.source;
using SharedLogicUtils.source.Services.Query.Contexts;
using ClientNetworking.Models;
using ClientNetworking.Models.Client;
using ClientNetworking.Models.Commerce;
using ClientNetworking.Models.Profile;
using ClientNetworking.Models.Query;
using System.Net.Http;
using SharedLogicUtils.source.Utils;
using SharedLogicUtils.source.Services.Query.Responses;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;

namespace RainierClientSDK.Query
{
    public class PlatformQuery : IServiceQuery
    {
        private readonly IClient client;

        public PlatformQuery(IClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Returns an amount for every CurrencyType value, so callers can index by any currency
        /// without checking the key first.
        /// </summary>
        public async Task<Dictionary<SharedLogicUtils.source.DataTypes.CurrencyType, long>> GetCurrencyAsync(Action<ErrorResponse> onError)
        {
            Dictionary<SharedLogicUtils.source.DataTypes.CurrencyType, long> currencies = new Dictionary<SharedLogicUtils.source.DataTypes.CurrencyType, long>();
            await client.GetWalletAsync(
                new ResponseHandler<GetWalletResponse>((IClient sdk, GetWalletResponse message) =>
                {
                    foreach (CurrencyStackInfo s in message.currencyStacks)
                    {
                        // Wallet names are matched to enum members by Enum.TryParse. A name with
                        // no match raises error 42035 and is skipped, and the other stacks are
                        // still added.
                        if(!Enum.TryParse(s.name, out SharedLogicUtils.source.DataTypes.CurrencyType currency))
                        {
                            onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42035, $"unknown currency with name '{s.name}'"));
                            continue;
                        }
                        // Dictionary.Add throws if the wallet lists the same currency name twice.
                        currencies.Add(currency, s.quantity);
                    }
                    return;
                }),
                new ErrorHandler((IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    // Each failure produces two reports: a generic 50000 error containing the
                    // formatted HTTP response, then the client's own error converted to the shared
                    // type.
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(50000, "Http response failed GetCurrency\n" + LogFormat.FormatHttpResponse(response)));
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                }));

            // Backfills with zero each currency the wallet did not mention. This also runs after a
            // failed request, so a failure yields every currency at zero rather than an empty
            // dictionary. For example, a wallet with one known stack of quantity 5 gives that
            // currency 5 and every other currency 0.
            foreach (SharedLogicUtils.source.DataTypes.CurrencyType c in Enum.GetValues(typeof(SharedLogicUtils.source.DataTypes.CurrencyType)))
            {
                if(!currencies.ContainsKey(c))
                {
                    currencies.Add(c, 0);
                }
            }

            return currencies;
        }


        public async Task<T> GetUserDataAsync<T>(string key, Action<ErrorResponse> onError)
        {
            T userData = default;
            await client.GetUserDataAsync(key,
                new ResponseHandler<DataStoreItem>((IClient sdk, DataStoreItem message) =>
                {
                    // The stored bytes are read as UTF-8 JSON text before being deserialized into
                    // T.
                    string json = Encoding.UTF8.GetString(message.data);
                    try
                    {
                        userData = JsonConvert.DeserializeObject<T>(json);
                    }
                    catch (JsonSerializationException e)
                    {
                        onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42037, $"{e}"));
                    }
                }),
                new ErrorHandler((IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(50000, $"Http response failed {key}\n" + LogFormat.FormatHttpResponse(response)));
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                }));

            return userData;
        }

        public async Task<T> GetProfileKeyAsync<T>(string key, Action<ErrorResponse> onError)
        {
            T data = default;
            await client.GetProfileDataAsync(key,
                new ResponseHandler<ProfileDataGetResponse>((IClient sdk, ProfileDataGetResponse message) =>
                {
                    try
                    {
                        // Only the first entry of the returned profile list is read, and its data
                        // string is deserialized directly.
                        data = JsonConvert.DeserializeObject<T>(message.profile[0].data);
                    }
                    catch (JsonSerializationException e)
                    {
                        onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42045, $"{e}"));
                    }
                }),
                new ErrorHandler((IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(50000, $"Http response failed {key}\n" + LogFormat.FormatHttpResponse(response)));
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                }));

            return data;
        }

        public async Task<long> OverWriteUserDataAsync<T>(string key, T data, Action<ErrorResponse> onError)
        {
            // Stays -1 unless the success handler runs, so -1 tells the caller the write did not
            // report a version.
            long version = -1;
            string json = JsonConvert.SerializeObject(data);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            DataStoreItem item = new DataStoreItem(key, jsonBytes);
            await client.OverWriteUserData(item,
                new ResponseHandler<DataStoreItem>(
                (IClient sdk, DataStoreItem message) =>
                {
                    // The version comes from the item the service sends back, not from the item
                    // that was sent.
                    version = message.version;
                }),
                new ErrorHandler((IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(50000, $"Http response failed {key}\n" + LogFormat.FormatHttpResponse(response)));

                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                }));

            return version;
        }

        public async Task<R> SelectQueryAsync<C, R>(C context, Action<ErrorResponse> onError) where C : RainierContext
        {
            R queryResponse = default;
            // The context object carries its own query name, which is sent as the first argument
            // alongside the context itself.
            await client.QueryAsyncWithJsonContext(context.query, context,
                new ResponseHandler<QueryResponse>((IClient sdk, QueryResponse message) =>
                {
                    // The query result is converted to R by resultAsJson. On failure the method
                    // returns default(R).
                    queryResponse = message.resultAsJson<R>();
                }),
                new ErrorHandler((IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(50000, $"Http response failed SelectQueryAsync using query '" + context.query + "'\n" + LogFormat.FormatHttpResponse(response)));

                    // The second report wraps the converted engine error inside a 50000 response
                    // that names the query.
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(50000, $"engine response failed SelectQueryAsync using query '" + context.query, InventoryServiceUtils.ToShared(error)));
                }));

            return queryResponse;
        }

        public async Task<CollectionsResponse<R>> SelectQueryAsyncWithCollections<C, R>(C context, Action<ErrorResponse> onError) where C : RainierContext where R : RainierResponse{
            // Created up front, so callers always get a non-null wrapper. Its response and
            // collections fields are set only when the query succeeds.
            CollectionsResponse<R> queryResponse = new CollectionsResponse<R>();
            await client.QueryAsyncWithJsonContext(context.query, context,
                new ResponseHandler<QueryResponse>((IClient sdk, QueryResponse message) =>
                {
                    queryResponse.response = message.resultAsJson<R>();
                    // The collections returned with the query are kept next to the typed result,
                    // so callers get both from a single request.
                    queryResponse.collections = message.collections;
                }),
                new ErrorHandler((IClient sdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error) =>
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(50000, $"Http response failed SelectQueryAsyncWithCollections using query '" + context.query + "'\n" + LogFormat.FormatHttpResponse(response)));

                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(50000, $"engine response failed SelectQueryAsyncWithCollections using query '" + context.query, InventoryServiceUtils.ToShared(error)));
                }));

            return queryResponse;
        }
    }
}
