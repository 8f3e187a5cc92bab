// Stand-in for the card game's rules engine (MatchLogic): card data, game data and actions.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace MatchLogic
{
    // Every match object crosses JSON with these settings; type names keep the subclasses of polymorphic members.
    public static class DeserializeResolver
    {
        public static readonly JsonSerializerSettings settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
    }

    public class MatchAction
    {
        public string actionGuid;
        public string actionName;
        public string actionSourceID;
        public ActionType actionType;
        public MatchEventType triggerEvent;
        // The action may be repeated within its resolution as often as the player likes.
        public bool asOftenAsYouLike;
        // The board the action is being resolved on (set when its resolution starts).
        [JsonIgnore] public MatchBoard stateBoard;

        public void SetupState(MatchBoard board)
        {
            stateBoard = board;
        }

        // Whether using this action would make the card's owner lose, tried on a copy of the board.
        public bool CanCauseSelfLoss(MatchBoard board, CardEntity cardEntity)
        {
            var owner = cardEntity.isPlayer1 ? board.player1 : board.player2;
            var test = new MatchOperation(board.CopyMatchBoard(), true);
            test.SetPlayerOperation(new PlayerOperation(OperationType.USE_ACTION, board.matchID, cardEntity.entityID, actionGuid, accountID: owner?.ownerPlayerId));
            return test.CanPerformOperation() && !test.CanPerformOperationWithoutLosing(false, false);
        }
    }

    // An attack: it deals damage to the opponent's active card when the attacker holds energyCost.
    public class CardAction : MatchAction
    {
        public string energyCost = "";
        public int damage;
        public bool canBeUsedOnTheBench;
        public bool worksOutOfPlay;
    }

    public class PassiveAction : MatchAction
    {
    }

    public class TriggeredAction : MatchAction
    {
    }

    public class CardProperty
    {
    }

    // One card of the card data, e.g. {"cardSourceID":"sv1-001","cardName":"Sparkmouse","cardFormat":"Pokemon","cardStage":"Basic",
    // "hp":60,"energyType":"Lightning","weakness":"Fighting","actions":[{"actionName":"Zap","energyCost":"LC","damage":20}]}.
    public class CardSource
    {
        public string cardSourceID;
        public string cardName;
        public CardFormat cardFormat;
        public CardStage cardStage;
        public string evolvesFrom;
        public int hp;
        public EnergyType energyType = EnergyType.Colorless;
        public EnergyType? weakness;
        public EnergyType? resistance;
        public int retreatCost;
        public bool hideRetreat;
        public int prizeValue = 1;
        public List<CardProperty> cardProperties = new List<CardProperty>();
        public List<CardAction> actions = new List<CardAction>();
        public List<TriggeredAction> triggeredActions = new List<TriggeredAction>();

        // Actions the data leaves without ids get "<cardSourceID>/<index>".
        [OnDeserialized]
        internal void FillActionIds(StreamingContext context)
        {
            for (var i = 0; i < actions.Count; i++)
            {
                actions[i].actionGuid = actions[i].actionGuid ?? $"{cardSourceID}/{i}";
            }
        }
    }

    // cardData.json: {"cards":[<CardSource>, ...]}
    public class CardData
    {
        public List<CardSource> cards = new List<CardSource>();

        public IDictionary<string, CardSource> GetCardDictionary() => cards.ToDictionary(card => card.cardSourceID);
    }

    public class GameRule
    {
        public GameMode gameMode;
        public string ruleName;
        public int value;
    }

    // gameData.json: {"rules":{"local_pvp":[{"ruleName":"BenchLimit","value":5}, ...]},"actions":{"local_pvp":[<MatchAction>, ...]}}
    // Rules read by name: BenchLimit (5), EnergyLimit (energy attachments a turn, 1), SupporterLimit (1), HandSize (7).
    public class GameData
    {
        public Dictionary<GameMode, List<GameRule>> rules = new Dictionary<GameMode, List<GameRule>>();
        public Dictionary<GameMode, List<MatchAction>> actions = new Dictionary<GameMode, List<MatchAction>>();

        public Dictionary<GameMode, List<GameRule>> GetRules() => rules;

        public Dictionary<GameMode, List<MatchAction>> GetActions() => actions;

        // Each rule takes the mode it is listed under; actions the data leaves without ids get "<mode>/<index>".
        [OnDeserialized]
        internal void FillIds(StreamingContext context)
        {
            foreach (var modeRules in rules)
            {
                modeRules.Value.ForEach(rule => rule.gameMode = modeRules.Key);
            }
            foreach (var modeActions in actions)
            {
                for (var i = 0; i < modeActions.Value.Count; i++)
                {
                    modeActions.Value[i].actionGuid = modeActions.Value[i].actionGuid ?? $"{modeActions.Key}/{i}";
                }
            }
        }
    }

    public class GameDataCacheMessage
    {
        public List<MatchAction> gameActions = new List<MatchAction>();
        public List<GameRule> gameRules = new List<GameRule>();
    }
}
