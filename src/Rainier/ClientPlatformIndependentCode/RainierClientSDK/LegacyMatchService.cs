/*
 * Implements IMatchService by forwarding every member to static state and methods on MatchService,
 * except bot creation, which goes to OfflineAdapter. Instances hold no fields of their own, so all
 * instances read and write the same static values. Setting CardDataBuildDate or CardCacheVersion
 * through one instance therefore changes it for every caller. The Notify methods raise
 * MatchService's receive callbacks and do nothing when no handler is attached.
 */
using SharedSDKUtils;
using MockPlatformSDK;
using Newtonsoft.Json;
using RainierClientSDK;
using MatchLogic;

namespace RainierClientSDK
{
    //This is a wrapper class around the old MatchService class.
    public class LegacyMatchService : IMatchService
    {
        // MatchService used by the LegacyMatchService
        public float MatchTime { get { return MatchService.matchTime; } }
        /// <summary>
        /// These getters read MatchService's static fields on every call, so they show current
        /// values rather than a snapshot.
        /// </summary>
        public bool UseMatchTimer { get { return MatchService.useMatchTimer; } }
        public bool UseOperationTimer { get { return MatchService.useOperationTimer; } }
        public bool UseAutoSelect { get { return MatchService.useAutoSelect; } }
        public string GameId { get { return MatchService._gameID; } }
        public string CardDataBuildDate { get { return MatchService.cardDataBuildDate; } set { MatchService.cardDataBuildDate = value; } }
        public string CardCacheVersion { get { return MatchService.cardCacheVersion; } set { MatchService.cardCacheVersion = value; } }

        /// <summary>
        /// Appends to the shared activeMatches collection; nothing here checks for an entry that is
        /// already present.
        /// </summary>
        public void AddActiveMatch(MatchInfo matchInfo)
        {
            MatchService.activeMatches.Add(matchInfo);
        }

        /// <summary>
        /// extendedMetadata defaults to null and is passed on unchanged.
        /// </summary>
        public void SendGameMessage(string gameID, SharedSDKUtils.ServerMessage serverMessage, string extendedMetadata = null)
        {
            MatchService.SendGameMessage(gameID, serverMessage, extendedMetadata);
        }

        public void CreateBot(SharedSDKUtils.MatchCreated matchCreated, bool useAi)
        {
            OfflineAdapter.CreateBot(matchCreated, useAi);
        }

        /// <summary>
        /// The timeout is passed through as given; any range check or unit handling is left to
        /// MatchService.
        /// </summary>
        public void RestartReadyUpTimer(uint readyUpTimeout)
        {
            MatchService.RestartReadyUpTimer(readyUpTimeout);
        }

        // Invokes MatchService.receiveMatchCreated for a created match
        public void NotifyMatchCreated(string matchID, SharedSDKUtils.MatchCreated matchCreated)
        {
            MatchService.receiveMatchCreated?.Invoke(matchID, matchCreated);
        }

        public void NotifyMatchReadyUp(string gameID, string matchID)
        {
            MatchService.receiveMatchReadyUp?.Invoke(gameID, matchID);
        }
        
        public void NotifyPlayerSelection(string matchId, MatchLogic.PlayerSelection playerSelection)
        {
            MatchService.receivePlayerSelection?.Invoke(matchId, playerSelection);
        }

        public void NotifyReceiveReloadCardData(string matchId, MatchLogic.ReloadCardDataContext reloadCardDataContext)
        {
            MatchService.receiveReloadCardData?.Invoke(matchId, reloadCardDataContext);
        }
    }
}
