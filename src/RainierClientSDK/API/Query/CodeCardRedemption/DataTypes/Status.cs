/*
 * Outcome codes for code card redemption: success or one failure kind.
 */
namespace RainierClientSDK.source.CodeCardRedemption.DataTypes {
    public enum Status {
        Success,
        Fail_InvalidInput,
        Fail_ErrorResponse,
        Fail_NoResponse,
    }
}
