namespace RainierClientSDK
{
    using SharedSDKUtils;
    using MatchLogic;

    /// <summary>
    /// Platform-facing match interface. The timer flags and GameId describe the current local
    /// match.
    /// </summary>
    public interface IMatchService
    {
        /// <summary>
        ///      Get the match time for the current user.
        /// </summary>
        float MatchTime { get; }

        /// <summary>
        ///      False if the player is not using a match timer
        /// </summary>
        bool UseMatchTimer { get; }

        /// <summary>
        ///      False if the player is not using a operation timer
        /// </summary>
        bool UseOperationTimer { get; }

        /// <summary>
        ///      False if the player is not using an auto select
        /// </summary>
        bool UseAutoSelect { get; }

        /// <summary>
        ///      the id of the current local match running, "" if no match running
        /// </summary>
        string GameId { get; }

        /// <summary>
        ///      the build date of the cards using for the object
        /// </summary>
        string CardDataBuildDate { get; set; }

        /// <summary>
        ///      the cache version of the cards using for the object
        /// </summary>
        string CardCacheVersion { get; set; }

        /// <summary>
        ///      Let the platform code keep track of active matches it is handling.
        /// </summary>
        /// <param name="matchInfo">
        ///      Object with all the info that the platform needs to keep track of a match.
        /// </param>
        void AddActiveMatch(MatchInfo matchInfo);

        /// <summary>
        ///      Send a message a player.
        /// </summary>
        /// <param name="gameID">
        ///      The ID of the game this is based on.
        /// </param>
        /// <param name="serverMessage">
        ///      The message to send to the player.
        /// </param>
        void SendGameMessage(string gameID, ServerMessage serverMessage, string extendedMetadata = null);

        /// <summary>
        ///      Create a AI to take the place of a human player.
        /// </summary>
        /// <param name="matchCreated">
        ///      The message we would have sent to the player.
        /// </param>
        /// <param name="useAi">
        ///      Whether or not the match would like the platform to create an AI or notify for an Opponent
        /// </param>
        void CreateBot(MatchCreated matchCreated, bool useAi);

        /// <summary>
        ///      Update the match's ready up timer.
        /// </summary>
        /// <param name="readyUpTimeout">
        ///      The amount of time left in seconds.
        /// </param>
        void RestartReadyUpTimer(uint readyUpTimeout);

        /// <summary>
        ///		Tell handlers the match creation has completed.
        /// </summary>
        /// <param name="matchID">
        ///		The matchId of the match whose creation has completed.
        /// </param>
        /// <param name="matchCreated">
        ///		Match created message with deck details and match info
        /// </param>
        void NotifyMatchCreated(string matchID, MatchCreated matchCreated);

        /// <summary>
        ///		Notify the platform that player is ready to start match.
        /// </summary>
        /// <param name="gameID">
        ///		The ID of the game this is based on.
        ///	</param>
        /// <param name="matchID">
        ///		The matchId of the match being readied up.
        /// </param>
        void NotifyMatchReadyUp(string gameID, string matchID);

        /// <summary>
        ///	    Notify the platform when a player makes a card play.
        /// </summary>
        /// <param name="matchId">
        ///		The id of the game that this payload belongs to.
        /// </param>
        /// <param name="playerSelection">
        ///		The player's ActionSelection
        /// </param>
        void NotifyPlayerSelection(string matchId, PlayerSelection playerSelection);

        /// <summary>
        ///     Notify the Platform when a client has received a new reload card data context
        /// </summary>
        /// <param name="matchId">
        ///     The ID of the game this payload belongs to
        ///</param>
        /// <param name="reloadCardDataContext">
        ///     The new reload card data context message
        ///</param>
        void NotifyReceiveReloadCardData(string matchId, ReloadCardDataContext reloadCardDataContext);
    }
}
