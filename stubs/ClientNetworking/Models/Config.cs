// Stand-in for the platform client library (ClientNetworking): config document models.
using System.Collections.Generic;

namespace ClientNetworking.Models.Config
{
    public class ConfigDocumentGetRequest
    {
        public string docId;
        public string currentRevision;

        public ConfigDocumentGetRequest(string docId, string currentRevision)
        {
            this.docId = docId;
            this.currentRevision = currentRevision;
        }
    }

    public class ConfigDocumentGetResponse
    {
        public string id;
        public string revision;
        // null when the caller already holds this revision
        public Dictionary<string, ConfigDocumentValue> data;
    }

    public class ConfigDocumentValue
    {
        public string contentType;
        public string contentString;
        public byte[] contentBinary;
    }

    public class ConfigDocumentGetMultipleResponse
    {
        public Dictionary<string, ConfigDocumentGetResponse> documents;
    }

    public class ListClientVersionsResponse
    {
    }

    public class ConfigDocNotification
    {
    }
}
