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
      [JsonProperty]
      Unknown = Int32.MaxValue
    }
    public Status status;
    public VerifyCouponsResponse successResponse;
    public ErrorResponse errorResponse;

    public Validation GetValidationStatus(CouponStatusData couponStatusData)
    {
      string e = couponStatusData.validationStatus;

      if (string.Equals(e, "valid", StringComparison.OrdinalIgnoreCase)) return Validation.Valid;
      if (string.Equals(e, "invalid", StringComparison.OrdinalIgnoreCase)) return Validation.Invalid;
      if (string.Equals(e, "consumed", StringComparison.OrdinalIgnoreCase)) return Validation.Consumed;
      if (string.Equals(e, "noOfferAssigned", StringComparison.OrdinalIgnoreCase)) return Validation.NotAssigned;

      return Validation.Unknown;
    }
  }
}
