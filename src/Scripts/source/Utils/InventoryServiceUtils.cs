/*
 * Converts between GUID strings and the two 64-bit integers, hi and lo, that CountedItem stores.
 * It also reads the set manifest into a set of names and copies networking error responses into
 * the shared error type. hi holds bytes 0–7 of Guid.ToByteArray and lo bytes 8–15, both in
 * BitConverter's machine byte order, so the conversions round-trip on the same machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking.Models.Inventory;
using SharedLogicUtils.source.Config;
using SharedLogicUtils.Utils;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Config;

namespace RainierClientSDK.source.Utils
{
    public static class InventoryServiceUtils
    {
        public static string ToGuidString(this CountedItem item) { return GuidStringFromHiLo(item.hi, item.lo); }

        /// <summary>
        /// The inverse of GuidToCountedItem; the result is the default hyphenated lowercase Guid
        /// format.
        /// </summary>
        public static string GuidStringFromHiLo(long hi, long lo)
        {
            var bytes = new Byte[16];
            BitConverter.GetBytes(hi).CopyTo(bytes,0);
            BitConverter.GetBytes(lo).CopyTo(bytes,8);
            return new Guid(bytes).ToString();
        }

        /// <summary>
        /// Guid.Parse throws FormatException on unparsable input, whereas SetItemFromGuid returns
        /// false.
        /// </summary>
        public static CountedItem GuidToCountedItem(string guidString, int count)
        {
            var guid = Guid.Parse(guidString);
            var bytes = guid.ToByteArray();
            return new CountedItem
            {
                hi = BitConverter.ToInt64(bytes, 0),
                lo = BitConverter.ToInt64(bytes, 8),
                count = count,
            };
        }

        /// <summary>
        /// Writes hi and lo on the given item and leaves count alone. On a parse failure it writes
        /// to standard error and returns false without touching the item.
        /// </summary>
        public static bool SetItemFromGuid(this CountedItem item, string guidString)
        {
            if (!Guid.TryParse(guidString, out var guid))
            {
                Console.Error.WriteLine($"Could not parse guid string '{guidString}'");
                return false;
            }
            var bytes = guid.ToByteArray();
            item.hi = BitConverter.ToInt64(bytes, 0);
            item.lo = BitConverter.ToInt64(bytes, 8);
            return true;
        }

        /// <summary>
        /// Passes name and version separately to the loader. Returns null when the document is
        /// missing, or when it lacks "sets", which is reported through onError. Duplicate set names
        /// collapse into one entry.
        /// </summary>
        public static async Task<HashSet<string>> GetSetManifestAsync(IConfigLoader loader, Action<ErrorResponse> onError)
        {
            var manifestDictionary = await loader.GetValueAsync<Dictionary<string, string[]>>("set-manifest", "0.0", "manifest", onError);

            if (manifestDictionary == null)
            {
                return null;
            }

            if (!manifestDictionary.TryGetValue("sets", out var sets))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42003, $"failed to get sets from document set-manifest", null));
                return null;
            }

            var setFilter = new HashSet<string>();
            foreach (var set in sets)
            {
                setFilter.Add(set);
            }

            return setFilter;
        }

        /// <summary>
        /// Copies the code and message of each error into a fresh shared ErrorResponse, in the same
        /// order.
        /// </summary>
        public static SharedLogicUtils.DataTypes.ErrorResponse ToShared(this ClientNetworking.Models.ErrorResponse response)
        {
            var sharedResponse = new SharedLogicUtils.DataTypes.ErrorResponse
            {
                errors = new List<SharedLogicUtils.DataTypes.ServiceError>()
            };
            foreach (var error in response.errors)
            {
                sharedResponse.errors.Add(new SharedLogicUtils.DataTypes.ServiceError
                {
                    code = error.code,
                    message = error.message
                });
            }
            return sharedResponse;
        }
    }
}
