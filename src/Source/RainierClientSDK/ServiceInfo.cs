/*
 * Fetches service information from the platform client and logs it. On success it stores the
 * returned time-travel offset as the environment time offset, then returns the response.
 */
using System;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models;
using ClientNetworking.Models.GameServer;
using TimeProvider.source;

namespace RainierClientSDK
{
    public static class ServiceInfo
    {
        public static async Task<ServiceInfoResponse> GetServiceInfo()
        {
            // Stays null unless the success callback assigns it. In that case the time offset is
            // left unchanged and null is returned.
            ServiceInfoResponse actuatorResponse = null;
			await ClientHandler.instance.PlatformClient.GetServiceInfoAsync(
				(IClient sdk, ServiceInfoResponse response) => { actuatorResponse = response; },
				(IClient sdk, System.Net.Http.HttpResponseMessage response, ErrorResponse error) =>
				{
					System.Console.WriteLine("Got error response: " + error.FirstError.message);
				});

            Console.WriteLine(actuatorResponse);
            if (actuatorResponse != null)
            {
                DateTimeProvider.EnvironmentTimeOffsetSeconds = actuatorResponse.timeTravelOffset;
            }

            return actuatorResponse;
        }
    }

}
