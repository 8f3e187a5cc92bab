/*
 * Declares async access to config documents, either whole or as one key's JSON value deserialized
 * to a reference type T, with failures reported through onError callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.Config.Models;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Loading;

namespace SharedLogicUtils.Config
{
    // Config documents by id ("<name>_<version>", see ConfigUtils.GetDocumentID) and the JSON values of their keys.
    public interface IConfigLoader : IAsyncConfigDocLoader
    {
        Task<ConfigDocument> GetDocumentAsync(string id, Action<ErrorResponse> onError);

        Task<T> GetValueAsync<T>(string id, string keyName, Action<ErrorResponse> onError = null) where T : class;

        Task<T> GetValueAsync<T>(string documentName, string version, string keyName, Action<ErrorResponse> onError) where T : class;

        /// <summary>
        /// Reads the one key sameKey from each of several documents in a single call.
        /// </summary>
        Task<Dictionary<string, T>> GetValuesAsync<T>(List<string> configIDs, string sameKey, Action<ErrorResponse> onError) where T : class;
    }
}
