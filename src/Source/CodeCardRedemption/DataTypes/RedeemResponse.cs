/*
 * Holds the outcome of a coupon redeem call: a status plus the server's success payload or its
 * error, depending on which handler ran.
 */
using ClientNetworking.Models;
using ClientNetworking.Models.Commerce.Coupon;

namespace RainierClientSDK.source.CodeCardRedemption.DataTypes
{
  public class RedeemResponse
  {
    public Status status;
    public RedeemCouponsResponse successResponse;
    public ErrorResponse errorResponse;
  }
}
