using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.Config.Models;
using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.Loading
{
    public interface IAsyncConfigDocLoader
    {
        // Adds the documents found to docs; reports the missing ones through onError.
        Task GetDocumentsNonAllocAsync(List<string> docIDs, List<ConfigDocument> docs, Action<ErrorResponse> onError);
    }
}
