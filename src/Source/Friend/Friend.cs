using System.Collections.Generic;
using RainierClientSDK.Inventory;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.source.Services.Query.Responses.Admin;

namespace RainierClientSDK.source.Friend
{
    /// <summary>
    /// Holds one IFriendService for the whole process. Disconnect tears it down and clears it, so
    /// Setup can later install another.
    /// </summary>
    public static class Friend
    {
        public static IFriendService helper;
        
        public static readonly List<string> ProfileKeys = new List<string>()
        {
            "season-rank",
            "player-prestige"
        };

        /// <summary>
        /// Sets up the logic.
        /// </summary>
        /// <returns>true if the setup finished without error.</returns>
        public static bool Setup(IFriendService service)
        {
            // Setup always returns true, even for a null service. The null-conditional call simply
            // skips the service's own Setup.
            helper = service;
            helper?.Setup();
            return true;
        }

        /// <summary>
        /// Clears out all of the saved state
        /// </summary>
        public static void Disconnect()
        {
            // TearDown runs before the reference is cleared, so the old service can release its
            // state first.
            helper?.TearDown();
            helper = null;
        }
        
    }

}
