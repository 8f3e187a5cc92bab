/*
 * Holds the outcome of a coupon verify call and maps a coupon's validation status text to the
 * Validation enum.
 */
using ClientNetworking.Models;
using ClientNetworking.Models.Commerce.Coupon;
using Newtonsoft.Json;
using System;

namespace RainierClientSDK.source.CodeCardRedemption.DataTypes
{
  public class VerifyResponse
  {
    [Serializable]
    public enum Validation
    {
      [JsonProperty]
      Valid,
      [JsonProperty]
      Invalid,
      [JsonProperty]
      Consumed,
      [JsonProperty]
      NotAssigned,
      /// <summary>
      /// Unknown is fixed at Int32.MaxValue, so adding members before it does not change its
      /// number.
      /// </summary>
      [JsonProperty]
      Unknown = Int32.MaxValue
    }
    public Status status;
    public VerifyCouponsResponse successResponse;
    public ErrorResponse errorResponse;

    /// <summary>
    /// Compares case-insensitively, so "VALID" maps to Valid and "NOOFFERASSIGNED" maps to
    /// NotAssigned; null or any other text falls through to Unknown.
    /// </summary>
    public Validation GetValidationStatus(CouponStatusData couponStatusData)
    {
      string validationStatus = couponStatusData.validationStatus;

      if (string.Equals(validationStatus, "valid", StringComparison.OrdinalIgnoreCase)) return Validation.Valid;
      if (string.Equals(validationStatus, "invalid", StringComparison.OrdinalIgnoreCase)) return Validation.Invalid;
      if (string.Equals(validationStatus, "consumed", StringComparison.OrdinalIgnoreCase)) return Validation.Consumed;
      if (string.Equals(validationStatus, "noOfferAssigned", StringComparison.OrdinalIgnoreCase)) return Validation.NotAssigned;

      return Validation.Unknown;
    }
  }
}
