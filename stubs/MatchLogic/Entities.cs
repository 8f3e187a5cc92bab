// Stand-in for the card game's rules engine (MatchLogic): the match entities (board, players, cards) with their metadata.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace MatchLogic
{
    public interface ICardEntityProvider
    {
        CardEntity cardEntity { get; }
    }

    public class MatchEntity
    {
        public string entityID = Guid.NewGuid().ToString();
        public bool isPlayer1;
        public string ownerPlayerId;
        public BoardPos currentPos;
        public BoardPos previousPos;
        public Dictionary<MetaDataKey, object> metaData = new Dictionary<MetaDataKey, object>();
        public List<AppliedStatusEffect> appliedStatusEffects = new List<AppliedStatusEffect>();
        // The effects in force on the entity, rebuilt by MatchBoard.GenerateEffectBlockerList.
        [JsonIgnore] public List<AppliedStatusEffect> cachedAppliedEffectList = new List<AppliedStatusEffect>();

        public virtual List<MatchAction> GetAllActions() => new List<MatchAction>();

        public virtual string ToLogString() => $"{GetType().Name} {entityID} at {currentPos}";

        public bool HasMetaData(MetaDataKey key) => metaData.ContainsKey(key);

        public T GetMetaData<T>(MetaDataKey key) => HasMetaData(key) ? GetMetaData(key, default(T), false) : default(T);

        // A missing key gives defaultValue when useDefaultIfMissing, else throws.
        public T GetMetaData<T>(MetaDataKey key, T defaultValue, bool useDefaultIfMissing)
        {
            if (!metaData.TryGetValue(key, out var value))
            {
                if (useDefaultIfMissing)
                {
                    return defaultValue;
                }
                throw new KeyNotFoundException($"{ToLogString()} has no {key}");
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void SetMetaData(MetaDataKey key, object value)
        {
            metaData[key] = value;
        }
    }

    public class BoardEntity : MatchEntity
    {
        public GameMode gameMode;

        public BoardEntity()
        {
            currentPos = previousPos = BoardPos.board;
        }

        public BoardEntity(GameMode gameMode, bool canUseDebug) : this()
        {
            this.gameMode = gameMode;
        }

        public List<GameRule> GetRules() => GameDataCache.GetRules(gameMode);

        public override List<MatchAction> GetAllActions() => GameDataCache.GetActions();
    }

    public class PlayerEntity : MatchEntity
    {
        public string userName;
        public int energyAttachedThisTurn;

        public int GetSupporterLimit(StateInformation state) => GameDataCache.GetRuleValue("SupporterLimit", 1);

        public int GetEnergyLimit(StateInformation state) => GameDataCache.GetRuleValue("EnergyLimit", 1);

        public int GetBenchLimit(StateInformation state) => GameDataCache.GetRuleValue("BenchLimit", 5);
    }

    public class CardEntity : MatchEntity
    {
        // A hidden card: its card and entity ids are both PRIVATE.
        public const string Hidden = "PRIVATE";

        public string cardSourceID;
        // Set while the card is attached to another; null or empty at the top of a pile.
        public string currentParentEntityID;
        public int damageCounters;
        public bool mainFragmentCard;
        public bool attachedFragmentCard;
        public List<CardEntity> attachedEnergy = new List<CardEntity>();
        public List<CardEntity> attachedTools = new List<CardEntity>();
        public List<CardEntity> attachedPokemon = new List<CardEntity>();
        private CardSource source;

        public CardEntity()
        {
        }

        public CardEntity(string cardSourceID, BoardPos startingPos, BoardPos previousPos, BoardPos currentPos, MatchBoard board)
        {
            this.cardSourceID = cardSourceID;
            if (cardSourceID == Hidden)
            {
                entityID = Hidden;
            }
            isPlayer1 = MatchBoard.IsPlayer1Pos(startingPos);
            ownerPlayerId = (isPlayer1 ? board?.player1 : board?.player2)?.ownerPlayerId;
            this.previousPos = previousPos;
            this.currentPos = currentPos;
        }

        [JsonIgnore]
        public BoardPos currentGamePos
        {
            get => currentPos;
            set => currentPos = value;
        }

        [JsonIgnore]
        public BoardPos previousGamePos
        {
            get => previousPos;
            set => previousPos = value;
        }

        // The card's data, from the card cache unless a reload set it.
        [JsonIgnore]
        public CardSource cardSource
        {
            get => source ?? (source = CardCache.Get(cardSourceID));
            set => source = value;
        }

        [JsonIgnore]
        public string cardName => cardSource?.cardName;

        public IEnumerable<CardEntity> AllAttachedCards() => attachedEnergy.Concat(attachedTools).Concat(attachedPokemon);

        public override List<MatchAction> GetAllActions() => new List<MatchAction>(cardSource?.actions ?? new List<CardAction>());

        public override string ToLogString() => $"{cardName} ({cardSourceID}) {entityID} at {currentPos}";

        public MatchAction GetActionByGUID(string actionGuid) => GetAllActions().Concat(GetTemporaryActions()).FirstOrDefault(action => action.actionGuid == actionGuid);

        // Attached tools lend the card their actions.
        public IEnumerable<MatchAction> GetTemporaryActions() => attachedTools.SelectMany(tool => tool.GetAllActions());

        public List<MatchAction> GetUseActions(StateInformation state) => IsInPlay() ? GetAllActions().Concat(GetTemporaryActions()).ToList() : new List<MatchAction>();

        public IEnumerable<PassiveAction> GetPassiveActions(bool includeAttachedCards)
        {
            var cards = includeAttachedCards ? AllAttachedCards().Prepend(this) : new[] { this };
            return cards.SelectMany(card => card.GetAllActions()).OfType<PassiveAction>();
        }

        public string GetTriggeredActionGUIDWithEventFilter(MatchEventType eventType)
        {
            return cardSource?.triggeredActions.FirstOrDefault(action => action.triggerEvent == eventType)?.actionGuid ?? "";
        }

        public CardFormat GetCardFormat(MatchBoard board) => cardSource?.cardFormat ?? default(CardFormat);

        public CardStage GetCardStage(StateInformation state) => cardSource?.cardStage ?? CardStage.Basic;

        public HashSet<EnergyType> GetCardType(StateInformation state) => ToSet(cardSource?.energyType);

        public HashSet<EnergyType> GetCardWeakness(StateInformation state) => ToSet(cardSource?.weakness);

        public HashSet<EnergyType> GetCardResistance(StateInformation state) => ToSet(cardSource?.resistance);

        // Weakness doubles the damage taken; resistance takes 30 off it.
        public int GetWeaknessValue(StateInformation state) => cardSource?.weakness != null ? 2 : 0;

        public int GetResistanceValue(StateInformation state) => cardSource?.resistance != null ? 30 : 0;

        public int GetTotalHP(StateInformation state) => cardSource?.hp ?? 0;

        public int GetRetreatCost(StateInformation state) => cardSource?.retreatCost ?? 0;

        // Energy strings hold one letter per unit of energy (see EnergyType).
        public string GetEnergyValue(StateInformation state)
        {
            var format = GetCardFormat(null);
            return cardSource != null && (format == CardFormat.BasicEnergy || format == CardFormat.SpecialEnergy) ? ((char)cardSource.energyType).ToString() : "";
        }

        public string GetTotalEnergy(StateInformation state) => string.Concat(attachedEnergy.Select(energy => energy.GetEnergyValue(state)));

        public string GetEnergyCost(StateInformation state, CardAction action) => action?.energyCost ?? "";

        public List<string> GetAllEnergyCostsForAction(StateInformation state, CardAction action, out string additionalCost, List<string> extraCosts = null)
        {
            additionalCost = string.Concat(extraCosts ?? new List<string>());
            return new List<string> { GetEnergyCost(state, action) };
        }

        public bool HasBlockedAbility() => cachedAppliedEffectList.Exists(effect => effect.statusEffect is BlockSubActionEffects);

        public bool IsInPlay() => MatchBoard.IsInPlayPos(currentPos);

        public bool IsOutOfPlay() => MatchUtils.IsOutOfPlay(currentPos);

        private static HashSet<EnergyType> ToSet(EnergyType? type) => type == null ? new HashSet<EnergyType>() : new HashSet<EnergyType> { type.Value };
    }
}
