using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking.Models.Commerce;
using MatchLogic;
using Newtonsoft.Json;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.source.Commerce {
    /// <summary>
    /// Serializable struct; metadata is carried as a single string.
    /// </summary>
    [Serializable]
    public struct CommerceGameEngineResponseData {
        public string metadata;
    }

    /// <summary>
    /// Invoice payload. Being a struct, it is copied on assignment, so edit the stored copy rather
    /// than a local one.
    /// </summary>
    [Serializable]
    public struct InvoiceDetails {
        /// <summary>
        /// The JSON key contains spaces. Renaming the field keeps the wire name, but editing the
        /// attribute breaks parsing of existing payloads.
        /// </summary>
        [JsonProperty("game engine response data")]
        public CommerceGameEngineResponseData data;
        /// <summary>
        /// Same rule: this spaced key must match the serialized invoice exactly.
        /// </summary>
        [JsonProperty("purchase request version")]
        public int purchaseRequestVersion;
    }

    public interface ICommerceService {
        /// <summary>
        ///     Retrieves a mapping of all available Shop Offering from the server.
        /// </summary>
        /// <param name="onError">Called if something goes wrong </param>
        Task<Dictionary<string, RainierShopOffering>> GetActiveShopOfferingsAsync(Action<ErrorResponse> onError);

        /// <summary>
        ///     Request the server to purchase the shop offering with given course of action.
        /// </summary>
        /// <param name="purchases">the ids of the shop offering mapped the quantity to purchase</param>
        /// <param name="actionGroupType">Originating context, for analytics purposes. This action group is used for all grants in the purchase.</param>
        /// <param name="onError">Called if something goes wrong</param>
        Task<RainierPurchaseShopOfferingsResponse> PurchaseCatalogAsync(
            Dictionary<string, int> purchases, ActionGroupType actionGroupType, Action<ErrorResponse> onError);

        /// <summary>
        /// Requests the amount of purchases of a given shop offering by the user
        /// </summary>
        /// <param name="shopOfferingIds">the items to retrieve purchase counts for</param>
        /// <param name="onError">Called if something goes wrong</param>
        Task<BatchPurchaseCountsResponse> GetPurchaseCountsAsync(BatchPurchaseCountsRequest shopOfferingIds,
            Action<ErrorResponse> onError);
    }
}
