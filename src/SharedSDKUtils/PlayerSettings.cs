using MatchLogic;
using SharedLogicUtils.DataTypes;

namespace SharedSDKUtils
{
    // What a player brings to a match: deck, outfit, name, timers and mode.
    public class PlayerSettings
    {
        public DeckInfo deckInfo;
        public Outfit outfit;
        public string name;
        public float matchTime;
        public bool useMatchTimer;
        public bool useOperationTimer;
        public bool useAutoSelect;
        public GameMode gameMode;
        public MatchMode matchMode;
    }

    // Payload of UPDATE_PLAYER_CUSTOMIZATIONS: the settings plus the board-state file the player asks for.
    public class PlayerCustomizationsPayload
    {
        public PlayerSettings PlayerSettings;
        public string BoardState;
    }
}
