/*
 * Coupon verification and redemption, each an asynchronous request-response call that takes a
 * request object and returns the matching response.
 */
using System.Threading.Tasks;
using ClientNetworking.Models.Commerce.Coupon;
using RainierClientSDK.source.CodeCardRedemption.DataTypes;

namespace RainierClientSDK.source.CodeCardRedemption {
    public interface ICodeCardRedemptionService {
        Task<VerifyResponse> VerifyCouponsAsync(VerifyCouponsRequest request);
        Task<RedeemResponse> RedeemCouponsAsync(RedeemCouponsRequest request);
    }
}
