namespace SharedSDKUtils
{
    // One enum for every vocabulary that crosses the client <-> match-server boundary.
    // The offline loop (OfflineClient, OfflineMessageHandler, OfflineAdapter, OfflineAI) names the same
    // messages differently from MatchService and MessageHandlerFactory, so those names are aliases of the
    // canonical message. OfflineMessageHandler forwards only MatchMakeReplay/PlayCard/Forfeit/EndTurn/Snap/Emote
    // to the adapter and OfflineClient forwards only Ping..ResetResponse/PlayCard/Forfeit/EndTurn to MatchService,
    // so each offline message shares its value with one of those forwarded names.
    public enum MessageType
    {
        // client -> server
        READY_UP,
        MATCH_CATCH_UP,
        MUTE_OPPONENT_EMOTE,
        OPPONENT_READY_TIMEDOUT,
        OPPONENT_OPERATION_TIMEDOUT,
        OPPONENT_MATCH_TIME_OUT,
        GAME_DATA,
        CARD_QUERY,

        // both directions: a player operation in, its MatchOperationResult out
        MATCH_OPERATION,
        PlayerOperation = MATCH_OPERATION,
        ClientOperation = MATCH_OPERATION,
        PlayCard = MATCH_OPERATION,

        // both directions: a player selection in, a PlayerSelectionInfo out
        MATCH_INPUT,
        MATCH_PLAYER_SELECTION = MATCH_INPUT,
        PlayerSelection = MATCH_INPUT,
        ClientValidTarget = MATCH_INPUT,
        EndTurn = MATCH_INPUT,

        MATCH_PLAYER_SELECTION_UPDATE,
        PlayerSelectionSimulation = MATCH_PLAYER_SELECTION_UPDATE,
        Snap = MATCH_PLAYER_SELECTION_UPDATE,

        UPDATE_PLAYER_CUSTOMIZATIONS,
        UpdatePlayerCustomizations = UPDATE_PLAYER_CUSTOMIZATIONS,
        MatchMakeReplay = UPDATE_PLAYER_CUSTOMIZATIONS,

        // server -> client
        REQUEST_PLAYER_CUSTOMIZATIONS,
        NewMatchRequest = REQUEST_PLAYER_CUSTOMIZATIONS,
        Pause = REQUEST_PLAYER_CUSTOMIZATIONS,

        MATCH_CREATED,
        MatchCreated = MATCH_CREATED,
        PauseResponse = MATCH_CREATED,

        BOARD_STATE_OP_MATCH_INPUT,
        OpponentSelectionSimulation = BOARD_STATE_OP_MATCH_INPUT,
        HeartBeat = BOARD_STATE_OP_MATCH_INPUT,

        BOARD_STATE_MATCH_ERROR,
        ErrorMessage = BOARD_STATE_MATCH_ERROR,
        ProtocolError = BOARD_STATE_MATCH_ERROR,

        BOARD_STATE_UPDATE,
        NewBoardState = BOARD_STATE_UPDATE,
        Reset = BOARD_STATE_UPDATE,

        SEND_EMOTE,
        ClientEmote = SEND_EMOTE,
        Ping = SEND_EMOTE,

        MUTE_MY_AVATAR,
        ORDERED_CLIENT_MESSAGE_GROUP,
        CARD_CACHE,
        UPDATE_CARD_COUNT,
        MATCH_REQUEST_READY_UP,
        GAME_DATA_CACHE,
        BOARD_STATE_MATCH_END,
        BOARD_STATE_MATCH_CATCH_UP,
        DATACACHECARDUPDATE,
        DATACACHEUPDATE,

        // offline connection and adapter messages
        MatchMake,
        MatchInitialized,
        Connected,
        Error,
        CancelLoadingError = Error,
        CancelMatchmaking,
        ChangeCoinState,
        ChangeDeckOrder,
        Forfeit,
        Emote,
        NotJSON,
        JSONTooBig,
        ResetResponse,
    }
}
