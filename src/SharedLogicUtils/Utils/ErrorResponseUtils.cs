using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.Utils
{
    public static class ErrorResponseUtils
    {
        // Appends to errorResponse when one is given (callers accumulate and read errors afterwards), else makes a new one.
        public static ErrorResponse GetErrorResponse(int errorCode, string errorMessage, ErrorResponse errorResponse = null)
        {
            if (errorResponse == null)
            {
                errorResponse = new ErrorResponse();
            }
            errorResponse.errors.Add(new ServiceError { code = errorCode, message = errorMessage });
            return errorResponse;
        }
    }
}
