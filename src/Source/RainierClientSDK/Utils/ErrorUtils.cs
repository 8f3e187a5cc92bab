/*
 * Builds ErrorResponse objects from client error types.
 */
using System.Collections.Generic;
using ClientNetworking.Models;
using SharedSDKUtils;

namespace RainierClientSDK.Utils
{
    public class ErrorUtils
    {
        public static ErrorMessage.ErrorMessageType ServiceToClientError(ErrorResponse errorResponse)
        {
            return ErrorMessage.ErrorMessageType.Unknown;
        }

        /// <summary>
        /// Creates an empty response when none is given, appends one error whose code is the enum's
        /// integer value, and returns the same instance so calls can be chained. Only
        /// FailedToGetInventory has its own message.
        /// </summary>
        public static  ErrorResponse AddToErrorResponse(ErrorMessage.ErrorMessageType type, ErrorResponse response = null)
        {

            if (response == null)
            {
                response = new ErrorResponse(new List<ServiceError>());
            }

            ServiceError newServiceError;

            switch (type)
            {
                case ErrorMessage.ErrorMessageType.FailedToGetInventory:
                    newServiceError = new ServiceError((int) type, "Could not pull inventory from server.");
                    break;
                default:
                    newServiceError = new ServiceError((int) type, "Unknown error type");
                    break;
            }

            response.errors.Add(newServiceError);
            return response;
        }
    }
}
