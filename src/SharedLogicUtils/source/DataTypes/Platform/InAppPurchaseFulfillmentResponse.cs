namespace SharedLogicUtils.source.DataTypes.Platform
{
    // The argument of Commerce's in-app purchase fulfillment events.
    public class InAppPurchaseFulfillmentResponse
    {
    }
}
