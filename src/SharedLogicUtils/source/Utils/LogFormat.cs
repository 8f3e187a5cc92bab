/*
 * Builds a one-line log description of an HTTP response, or a fixed text when the response is
 * null.
 */
using System.Net.Http;

namespace SharedLogicUtils.source.Utils
{
    public static class LogFormat
    {
        public static string FormatHttpResponse(HttpResponseMessage response)
        {
            if (response == null)
            {
                return "no http response";
            }
            // Prints the status both as a number and a name, e.g. 404 NotFound; the ?. operators
            // leave method and URI empty when the response carries no request message.
            return $"http {(int)response.StatusCode} {response.StatusCode} '{response.ReasonPhrase}' for {response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}";
        }
    }
}
