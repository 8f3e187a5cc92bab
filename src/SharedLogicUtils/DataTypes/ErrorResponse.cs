/*
 * Collects one or more ServiceError entries under a single response and defines code constants for
 * collection and compendium failures; the two-argument constructor seeds the list with one error.
 */
using System.Collections.Generic;
using System.Linq;

namespace SharedLogicUtils.DataTypes
{
    public class ErrorResponse
    {
        public const int ERROR_CODE_BUILD_REQUEST_ITEM_FAILURE = 43001;
        public const int ERROR_CODE_COLLECTION_ARGUMENT_FAILURE = 43002;
        public const int ERROR_CODE_COLLECTION_COLLECTION_ID_MISSING = 43003;
        public const int ERROR_CODE_COLLECTION_GET_ID_NULL = 43004;
        public const int ERROR_CODE_COLLECTION_REQUEST_FAILED = 43005;
        public const int ERROR_CODE_COMPENDIUM_NOT_LOADED = 43006;

        // never null by contract: callers read errors.Count without checking
        public List<ServiceError> errors = new List<ServiceError>();

        /// <summary>
        /// Null when the list is empty, as after the parameterless constructor.
        /// </summary>
        public ServiceError FirstError => errors.FirstOrDefault();

        public ErrorResponse()
        {
        }

        public ErrorResponse(int code, string message)
        {
            errors.Add(new ServiceError { code = code, message = message });
        }

        public override string ToString()
        {
            // One line per error, using each ServiceError's own ToString.
            return string.Join("\n", errors);
        }
    }
}
