/*
 * Has no fields of its own beyond the inherited error and message.
 */
namespace SharedLogicUtils.source.Services.Query.Responses.Admin
{
    public class ResetFTUEResponse : RainierResponse
    {
    }
}
