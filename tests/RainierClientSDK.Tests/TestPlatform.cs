using System;
using System.IO;
using System.Threading.Tasks;
using ClientNetworking;

namespace RainierClientSDK.Tests
{
    // Joins a platform client to the in-process stand-in platform the way PlatformRainierClient.Setup does.
    public static class TestPlatform
    {
        public static async Task<IClient> ConnectAsync(string installId)
        {
            IClient client = new ClientBuilder().WithStage(new InProcessStage()).Build(installId);
            await client.RegisterAsync((sdk, message) => { }, (sdk, response, error) => throw new Exception($"register failed: {error}"));
            await client.ConnectAsync(sdk => { }, (sdk, error) => throw new Exception($"connect failed: {error}"));
            return client;
        }

        public static string NewTempDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), "rainier-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
