/*
 * Pairs a typed query response with the player collections returned with it; both start as null.
 */
using System.Collections.Generic;
using ClientNetworking.Models.Commerce;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.Query
{
    public class CollectionsResponse<R> where R : RainierResponse
    {
        public R response = null;
        public List<PlayerCollection> collections = null;
    }
}
