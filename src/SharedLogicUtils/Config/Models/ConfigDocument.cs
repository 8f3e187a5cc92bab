/*
 * Holds one config document's id, revision and keys, and turns a key's JSON text into a typed
 * value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;

namespace SharedLogicUtils.Config.Models
{
    // A struct: loaders return default(ConfigDocument) (id null) when a document is not found.
    public struct ConfigDocument
    {
        public string id;
        public string revision;
        public Dictionary<string, ConfigData> keys;

        // Reads the JSON content of keyName as T.
        public bool TryGetValue<T>(string keyName, out T value, Action<ErrorResponse> onError = null)
        {
            // value is default on every failure path.
            value = default;
            // A missing keys map, key, entry or JSON text all report KeyNotFound; binary-only keys
            // have no contentString and end up here too.
            if (keys == null || !keys.TryGetValue(keyName, out ConfigData data) || data?.contentString == null)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.KeyNotFound, $"could not find key '{keyName}' in document '{id}'"));
                return false;
            }

            try
            {
                // Only JsonException is caught and reported as ParsingError; any other exception
                // propagates to the caller.
                value = JsonConvert.DeserializeObject<T>(data.contentString);
                return true;
            }
            catch (JsonException e)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.ParsingError, $"could not read key '{keyName}' of document '{id}' as {typeof(T).Name}: {e.Message}"));
                return false;
            }
        }
    }
}
