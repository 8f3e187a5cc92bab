using System.IO;
using System.Text;
using Newtonsoft.Json;
using SharedLogicUtils.Config.Models;

namespace RainierClientSDK.Config
{
    public partial class LocalConfigLoader
    {
        // Reads a cached upload document; true when it is the document 'id' (by its own id or by its file name).
        // A binary entry holds the path of its content file, relative to the cache folder, which is read in its place.
        private static bool TryGetUploadDocument(string file, string id, string cachePath, JsonSerializerSettings serializerSettings, out UploadDocument uploadDocument)
        {
            uploadDocument = JsonConvert.DeserializeObject<UploadDocument>(File.ReadAllText(file), serializerSettings);
            if (uploadDocument.id != id && Path.GetFileNameWithoutExtension(file) != id)
            {
                return false;
            }

            if (uploadDocument.values != null)
            {
                foreach (var entry in uploadDocument.values)
                {
                    if (entry.isBinary)
                    {
                        entry.contentBinary = File.ReadAllBytes(Path.Combine(cachePath, Encoding.UTF8.GetString(entry.contentBinary)));
                    }
                }
            }

            return true;
        }
    }
}
