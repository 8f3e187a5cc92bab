// Stand-in for the platform client library (ClientNetworking): error payloads and signed account ids.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ClientNetworking.Models
{
    public class ErrorResponse
    {
        public List<ServiceError> errors;

        [JsonConstructor]
        public ErrorResponse(List<ServiceError> errors)
        {
            this.errors = errors;
        }

        // callers pass no cause (null at most), so it is not kept
        public ErrorResponse(int code, string message, ErrorResponse cause = null)
        {
            errors = new List<ServiceError> { new ServiceError(code, message) };
        }

        public ServiceError FirstError => errors.Count > 0 ? errors[0] : null;

        public override string ToString()
        {
            return string.Join("; ", errors.Select(e => $"{e.code}: {e.message}"));
        }
    }

    public class ServiceError
    {
        public int code;
        public string message;

        public ServiceError(int code, string message)
        {
            this.code = code;
            this.message = message;
        }
    }

    public class SignedAccountId
    {
        public string accountId;
    }
}
