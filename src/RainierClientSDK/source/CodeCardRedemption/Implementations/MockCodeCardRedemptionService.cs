/*
 * Stands in for the coupon service on the mock platform: both calls wait 33 ms and then fail with
 * NotSupportedException, and the constructor ignores its client.
 */
using System;
using System.Threading.Tasks;
using ClientNetworking.Models.Commerce.Coupon;
using MockPlatformSDK;
using RainierClientSDK.source.CodeCardRedemption.DataTypes;

namespace RainierClientSDK.source.CodeCardRedemption.Implementations
{
    public class MockCodeCardRedemptionService : ICodeCardRedemptionService
    {
        public MockCodeCardRedemptionService(MockPlatformClient client)
        {
        }

        /// <summary>
        /// Because the method is async, the exception is stored in its task and surfaces where the
        /// caller awaits it.
        /// </summary>
        public async Task<VerifyResponse> VerifyCouponsAsync(VerifyCouponsRequest request)
        {
            await Task.Delay(33);
            throw new NotSupportedException("Coupon verification is not supported by the mock platform.");
        }

        public async Task<RedeemResponse> RedeemCouponsAsync(RedeemCouponsRequest request)
        {
            await Task.Delay(33);
            throw new NotSupportedException("Coupon redemption is not supported by the mock platform.");
        }
    }
}
