// Stand-in for the platform client library (ClientNetworking): coupon (code card) verification and redemption models.
using System.Collections.Generic;

namespace ClientNetworking.Models.Commerce.Coupon
{
    public class VerifyCouponsRequest
    {
        public List<string> couponCodes;
    }

    public class RedeemCouponsRequest
    {
        public List<string> couponCodes;
    }

    public class VerifyCouponsResponse
    {
        public List<CouponStatusData> couponStatuses;
    }

    public class CouponStatusData
    {
        // valid, invalid, consumed or noOfferAssigned
        public string validationStatus;
    }

    public class RedeemCouponsResponse
    {
        public List<CouponRedeemData> redeemCouponResults;
    }

    public class CouponRedeemData
    {
        public List<PlayerItem> grantedItems;
        public List<PlayerCurrency> grantedCurrency;
        public List<PlayerCollection> grantedCollections;
    }
}
