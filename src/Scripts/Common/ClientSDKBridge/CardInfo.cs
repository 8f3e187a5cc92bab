/*
 * Builds and caches a client-side view of one card entity in a match. That view holds the card's
 * computed stats, every action it could use, the actions usable right now with their predicted
 * outcomes, where it may be attached or placed, and its status effects sorted into positive and
 * negative lists. Scalar properties re-resolve the live CardEntity through MatchService on every
 * read, using matchID and entityID. The list properties, by contrast, are snapshots that
 * UpdateCard clears and refills according to the card's board position and whose turn it is. The
 * internal constructor registers each instance in a static map keyed by entityID, and the static
 * UpdateAll and ClearAllUsableCardData walk that map for one match. PrepForMatchLogs and Restore
 * swap that map out and back.
 */
using System.Collections.Generic;
using System.Linq;
using MatchLogic;
using System.Collections.ObjectModel;
using System;

namespace RainierClientSDK
{

    ///<summary>Holds all client specific content to interpret an active card in a match.</summary>
    public class CardInfo : ICardInfo, ICardEntityProvider
    {
        /// <summary>
        /// Key for every MatchService lookup the properties make. UpdateAll and
        /// ClearAllUsableCardData call Equals on it, so it has to be non-null for any instance in
        /// the static map.
        /// </summary>
        public readonly string matchID = "";

        /// <summary>
        /// Used only inside log messages. The internal constructor captures it once from the
        /// entity, so instances built with the public constructor keep the empty string.
        /// </summary>
        private string debugCardName = "";

        /// <summary>
        /// Set only in UpdateAllActions, and only when cardSource resolves. Neither clear method
        /// resets it, so an UpdateCard call that returns early, for example for a card now in the
        /// discard, leaves the last computed value in place.
        /// </summary>
        public bool hasAbility;
        /// <summary>
        /// True only when hasAbility is true and the entity also reports a blocked ability. Like
        /// hasAbility, it is kept across early returns from UpdateCard.
        /// </summary>
        public bool hasDisabledAbility;

        /// <summary>
        /// Fixed at construction. It is both the key in the static map and the id used to find the
        /// CardEntity in the match.
        /// </summary>
        public string entityID { get; }
        /// <summary>
        /// Never null. It falls back to the empty string when the match or the entity cannot be
        /// resolved.
        /// </summary>
        public string cardSourceID
        {
            get
            {
                return cardEntity?.cardSourceID ?? string.Empty;
            }
        }

        /// <summary>
        /// Both strings come from UpdateProperties and stay empty until a call to it succeeds. They
        /// are not cleared by UpdateCard's clear steps.
        /// </summary>
        public string energyValue { get; private set; } = "";
        public string totalEnergy { get; private set; } = "";

        /// <summary>
        /// Reads cardSource without a null check, so the card entity must be resolvable in its
        /// match whenever this, evolvesFrom or hideRetreat is read.
        /// </summary>
        public List<CardProperty> cardProperties
        {
            get { return cardSource.cardProperties; }
        }

        public string evolvesFrom
        {
            get { return cardSource.evolvesFrom; }
        }

        public bool hideRetreat
        {
            get
            {
                return cardSource.hideRetreat;
            }
        }

        /// <summary>
        /// UpdateProperties replaces these three sets with the ones the entity returns rather than
        /// filling them in place. A caller holding an earlier set keeps the old contents.
        /// </summary>
        public HashSet<EnergyType> weaknessTyping { get; private set; } = new HashSet<EnergyType>();
        public HashSet<EnergyType> resistanceTyping { get; private set; } = new HashSet<EnergyType>();
        public HashSet<EnergyType> cardTyping { get; private set; } = new HashSet<EnergyType>();
        /// <summary>
        /// Null-safe, unlike cardProperties: returns the empty string when the entity or its source
        /// is missing.
        /// </summary>
        public string cardName
        {
            get { return cardSource?.cardName ?? string.Empty; }
        }

        /// <summary>
        /// These values are 0 (and cardStage is its default) until UpdateProperties succeeds. After
        /// that they keep their last values, even when a later refresh returns early.
        /// </summary>
        public int retreatCost { get; private set; }
        public int totalHP { get; private set; }
        public int weaknessAmount { get; private set; }
        public int resistanceAmount { get; private set; }
        public CardStage cardStage { get; private set; }

        /// <summary>
        /// Only the internal constructor sets this. Instances made through the public constructor
        /// stay false and skip every own-card branch in UpdateCard.
        /// </summary>
        public bool isMyCard { get; }

        public string parentEntityID
        {
            get { return cardEntity.currentParentEntityID; }
        }

        public int damageCounters
        {
            get { return cardEntity.damageCounters; }
        }

        public BoardPos currentPos
        {
            get { return cardEntity.currentGamePos; }
        }

        public BoardPos previousPos
        {
            get { return cardEntity.previousGamePos; }
        }

        /// <summary>
        /// Recomputed against the current board state on each read. isTrainer, isEnergy and
        /// isPokemon therefore each do one or more fresh match lookups.
        /// </summary>
        public CardFormat cardFormat
        {
            get { return cardEntity.GetCardFormat( MatchService.GetMatchInfo( matchID ).boardState ); }
        }

        public bool isPlayer1
        {
            get { return cardEntity.isPlayer1; }
        }

        public bool isTrainer
        {
            get
            {
                // Any one of these five formats counts as a trainer. Energy and Pokemon formats
                // are handled by the two properties below.
                return cardFormat == CardFormat.Item ||
                    cardFormat == CardFormat.Supporter ||
                    cardFormat == CardFormat.Tool ||
                    cardFormat == CardFormat.AceSpec ||
                    cardFormat == CardFormat.Stadium;
            }
        }

        public bool isEnergy => cardFormat == CardFormat.BasicEnergy || cardFormat == CardFormat.SpecialEnergy;
        public bool isPokemon => cardFormat == CardFormat.Pokemon;

        public List<CardEntity> attachedEnergy { get { return cardEntity.attachedEnergy; } }
        public List<CardEntity> attachedTools { get { return cardEntity.attachedTools; } }
        public List<CardEntity> attachedPokemon { get { return cardEntity.attachedPokemon; } }

        /// <summary>
        /// AsReadOnly wraps the backing list without copying it, so a wrapper tracks later Clear
        /// and Add calls. UpdateAllActions, however, assigns a new list to _allPossibleUsable, so a
        /// wrapper taken from allPossibleUsable before that keeps showing the old list.
        /// </summary>
        public ReadOnlyCollection<MatchAction> allPossibleUsable => _allPossibleUsable.AsReadOnly();
        public ReadOnlyCollection<PassiveAction> allPassives => _allPassives.AsReadOnly();
        public ReadOnlyCollection<TriggeredAction> allTriggered => _allTriggered.AsReadOnly();
        public ReadOnlyCollection<MatchAction> activeUsableActions => _activeUsableActions.AsReadOnly();
        /// <summary>
        /// Maps a copied action's actionSourceID to the outcomes simulated for it. AddActionOutcome
        /// fills it, and ClearUsableCardData empties it. It is public and mutable, so callers can
        /// change it directly.
        /// </summary>
        public Dictionary<string, List<ActionOutcome>> actionOutcomes = new Dictionary<string, List<ActionOutcome>>();
        public ReadOnlyCollection<string> attachableEntities => _attachableEntities.AsReadOnly();
        public ReadOnlyCollection<BoardPos> placeableBoardPos => _placeableBoardPos.AsReadOnly();

        /// <summary>
        /// Resolves the entity afresh on each access. It returns null without logging when the
        /// match is unknown, and returns null with a debug log when the id is missing or the entity
        /// is not a CardEntity.
        /// </summary>
        public CardEntity cardEntity
        {
            get
            {
                MatchInfo matchInfo = MatchService.GetMatchInfo( matchID );
                if( matchInfo == null )
                    return null;
                CardEntity matchEntity = matchInfo.GetMatchEntity( entityID ) as CardEntity;
                if( matchEntity == null )
                {
                    RainierServiceLogger.Log( "Error: Could not find CardGuid:" + entityID + " Name: " + debugCardName, RainierServiceLogger.LogLevel.Debug );
                }
                return matchEntity;
            }
        }
        /// <summary>
        /// Null whenever cardEntity is null, which makes it a cheap existence check before reading
        /// source data.
        /// </summary>
        public CardSource cardSource { get { return cardEntity?.cardSource; } }

        public ReadOnlyCollection<AppliedStatusEffect> posStatusEffects => _posStatusEffects.AsReadOnly();
        public ReadOnlyCollection<AppliedStatusEffect> negsStatusEffects => _negStatusEffects.AsReadOnly();
        public ReadOnlyCollection<TypedAppliedStatusEffect<VFXEffect>> visualStatusEffects => _visualStatusEffects.AsReadOnly();
        public ReadOnlyCollection<AppliedStatusEffect> allStatusEffects => _allStatusEffects.AsReadOnly();

        // Generally, actions here are limited to what could normally be activated next
        // Any action type is fine
        private List<MatchAction> _allPossibleUsable = new List<MatchAction>();
        /// <summary>
        /// Filled with AddRange, so they depend on ClearCachedCardData running before each refill;
        /// without it, repeated updates would duplicate entries.
        /// </summary>
        private List<PassiveAction> _allPassives = new List<PassiveAction>();
        private List<TriggeredAction> _allTriggered = new List<TriggeredAction>();

        // Only holds currently usable attacks
        private List<MatchAction> _activeUsableActions = new List<MatchAction>();

        // Can hold any legal matchup, but usually only holds legal attach targets
        private List<string> _attachableEntities = new List<string>();

        // Can hold any legal matchup, but usually only holds Benched spots or Stadium(for supporter)
        private List<BoardPos> _placeableBoardPos = new List<BoardPos>();

        /// <summary>
        /// Filled only by UpdateStatusEffects. Every shown status lands in _allStatusEffects, and
        /// at most one of the positive or negative lists.
        /// </summary>
        private List<AppliedStatusEffect> _posStatusEffects = new List<AppliedStatusEffect>();
        private List<AppliedStatusEffect> _negStatusEffects = new List<AppliedStatusEffect>();
        private List<TypedAppliedStatusEffect<VFXEffect>> _visualStatusEffects = new List<TypedAppliedStatusEffect<VFXEffect>>();
        private List<AppliedStatusEffect> _allStatusEffects = new List<AppliedStatusEffect>();
        
        // Helper method to break out card info updating logic
        private readonly ICardInfoUpdater _cardInfoUpdater = new CardInfoUpdater();

        // allows us to get cardInfo object via entityID
        private static Dictionary<string, CardInfo> cardInfos = new Dictionary<string, CardInfo>();
        /// <summary>
        /// Holds the live map while PrepForMatchLogs is in effect, and is null after Restore.
        /// </summary>
        private static Dictionary<string, CardInfo> savedCardInfos = new Dictionary<string, CardInfo>();

        /// <summary>
        /// Returns null for ids that are not registered. Only instances built with the internal
        /// constructor are ever registered.
        /// </summary>
        public static CardInfo Get( string entityID )
        {
            if( !cardInfos.ContainsKey( entityID ) )
                return null;
            return cardInfos[entityID];
        }

        /// <summary>
        /// Returns the live value collection, not a copy. Registering a new CardInfo while a caller
        /// enumerates it makes the enumerator throw on its next step.
        /// </summary>
        public static IEnumerable<CardInfo> GetAllCardInfos()
        {
            return cardInfos.Values;
        }

        ///<summary>Constructor</summary>
        public CardInfo( string entityID, string matchID )
        {
            // Only stores the ids. It neither registers the instance in the static map nor
            // computes any properties, so everything stays at defaults until UpdateProperties or
            // UpdateCard is called.
            this.entityID = entityID;
            this.matchID = matchID;
        }

        /// <summary>
        /// Both ids must be assigned before cardEntity is read for the debug name, because that
        /// lookup uses them. Properties are computed straight away when the match already has state
        /// information.
        /// </summary>
        internal CardInfo( string entityID, string matchID, bool isMine )
        {
            this.entityID = entityID;
            this.matchID = matchID;
            isMyCard = isMine;
            debugCardName = cardEntity?.cardName;
            // The first instance for an id wins. A later instance with the same id still
            // initializes, but Get and UpdateAll never see it.
            if( !cardInfos.ContainsKey( entityID ) )
                cardInfos.Add( entityID, this );

            var info = MatchService.GetMatchInfo( matchID );
            if( info?.stateInformation != null )
            {
                UpdateProperties( info.stateInformation );
            }
            else
            {
                RainierServiceLogger.Log( "Unable to initialize cardInfo data for:" + debugCardName + " entityID: " + entityID, RainierServiceLogger.LogLevel.Debug );
            }
        }

        /// <summary>
        /// Empties only the active map. Anything held aside by PrepForMatchLogs stays untouched.
        /// </summary>
        internal static void Clear()
        {
            cardInfos.Clear();
        }

        /// <summary>
        /// Moves the active map aside and starts an empty one. Cards created from now on register
        /// only in the new map, and Get no longer finds earlier cards. Calls must pair with
        /// Restore, because a second call first would overwrite the saved map with the interim one.
        /// </summary>
        internal static void PrepForMatchLogs()
        {
            savedCardInfos = cardInfos;
            cardInfos = new Dictionary<string, CardInfo>();
        }

        /// <summary>
        /// Puts the saved map back, dropping every CardInfo registered since PrepForMatchLogs, and
        /// nulls the saved reference. It must follow a PrepForMatchLogs call, since otherwise the
        /// active map becomes null.
        /// </summary>
        internal static void Restore()
        {
            cardInfos = savedCardInfos;
            savedCardInfos = null;
        }

        /// <summary>
        /// Refreshes each registered card that belongs to the given match. Afterwards, the debug
        /// logs the updates produced are either flushed or discarded, depending on displayLog.
        /// </summary>
        internal static void UpdateAll( string matchID, bool displayLog = false )
        {
            foreach( CardInfo cardInfo in cardInfos.Values )
            {
                if( cardInfo.matchID.Equals( matchID ) )
                    cardInfo.UpdateCard();
            }

            if( displayLog )
            {
                RainierServiceLogger.Flush();
            }
            else
            {
                RainierServiceLogger.Clear();
            }
        }

        /// <summary>
        /// Clears only the turn-dependent data of every card in the match. Cached actions,
        /// passives, triggered actions and status effects are kept.
        /// </summary>
        internal static void ClearAllUsableCardData( string matchID )
        {
            foreach( CardInfo cardInfo in cardInfos.Values )
            {
                if( cardInfo.matchID.Equals( matchID ) )
                    cardInfo.ClearUsableCardData();
            }
        }

        /// <summary>
        /// These four collections describe what can be done with the card right now.
        /// UpdateActiveActions, UpdateAttachableEntities and AddActionOutcome append to them, so
        /// they must be cleared before each refill.
        /// </summary>
        private void ClearUsableCardData()
        {
            _attachableEntities.Clear();
            _activeUsableActions.Clear();
            actionOutcomes.Clear();
            _placeableBoardPos.Clear();
        }

        /// <summary>
        /// Holds action and status snapshots that are rebuilt from scratch on each UpdateCard call.
        /// </summary>
        private void ClearCachedCardData()
        {
            _allTriggered.Clear();
            _allPassives.Clear();
            _allPossibleUsable.Clear();
            _allStatusEffects.Clear();
            _posStatusEffects.Clear();
            _negStatusEffects.Clear();
            _visualStatusEffects.Clear();
        }

        /// <summary>
        /// Both clear steps run before any check, so every early return below leaves the action,
        /// target and status lists empty. Only the scalar properties and the ability flags keep
        /// their previous values. The remaining work depends on the card's position, isMyCard and
        /// the current turn.
        /// </summary>
        public void UpdateCard()
        {
            ClearUsableCardData();
            ClearCachedCardData();

            // Not null-checked here. When the match is missing, cardEntity is also null, so the
            // return just below covers the later uses of matchInfo.
            var matchInfo = MatchService.GetMatchInfo( matchID );

            var checkCardEntity = cardEntity;
            if( checkCardEntity == null )
            {
                RainierServiceLogger.Log( "RainierSDK: Unable to find card name:" + debugCardName + " entityID: " + entityID, RainierServiceLogger.LogLevel.Debug );
                return;
            }

            // The position is read once. Cards in the listed out-of-game zones stop here with all
            // their lists empty and their properties unchanged.
            var pos = checkCardEntity.currentGamePos;

            //Cards not in the Game don't have actions, status effects, or parents.
            if( pos == BoardPos.Discard ||
                pos == BoardPos.Prizes ||
                pos == BoardPos.LostZone ||
                pos == BoardPos.NotInGame ||
                pos == BoardPos.P1Discard ||
                pos == BoardPos.P2Discard )
            {
                return;
            }

            // these are expensive debug logs so check if we're tracking the card first
            if( isMyCard )
            {
                // Runs only for the player's own cards, before their actions are recomputed, and
                // it happens together with the detailed log below.
                matchInfo.ClearCachedEffects();
                RainierServiceLogger.Log( "\n/------\nRainierSDK Update Card actions\n\n" +
                    "\tCard:" + checkCardEntity.ToLogString() +
                    "\n\tSourceId: " + checkCardEntity.cardSourceID +
                    "\n\tpos: " + pos.ToString(),
                    RainierServiceLogger.LogLevel.Debug );
            }

            // The turn is read once and decides every action branch below. On the opponent's turn,
            // the player's own cards get no usable actions, targets or placements.
            bool isMyTurn = matchInfo.myPlayerInfo.isMyTurn;

            //Update data that doesn't rely on being on the board for any card (ex:prizes, deck, limbo)
            if( checkCardEntity.IsInPlay() )
            {
                // In-play cards refresh their properties first, so the stats stay current even for
                // attached cards that return just below.
                UpdateProperties( matchInfo.stateInformation );

                // Check if this is removed(not cached in entity). This
                // means the card is no longer in play like KO or Transformed.
                if( !string.IsNullOrEmpty( checkCardEntity.currentParentEntityID ) )
                {
                    // A card with a parent, such as attached energy, a tool or an attached
                    // Pokemon, stops after its properties. Its actions and statuses stay empty,
                    // while its effects are collected through the parent card's
                    // UpdateStatusEffects.
                    return;
                }

                UpdateStatusEffects();
                UpdateAllActions(matchInfo);

                // An opponent card gets usable actions only from the Stadium position, and only on
                // the player's turn. Every other opponent card gets just its full action and
                // status lists.
                if( isMyCard || pos == BoardPos.Stadium )
                {
                    if( isMyTurn )
                    {
                        UpdateActiveActions( matchInfo );
                    }
                }
            }
            else
            {
                //Update data that relies on being WITHOUT a game pos (hand card data)
                if( isMyCard && isMyTurn )
                {
                    // A card in hand or in Limbo gets the full refresh, including attach targets
                    // and placement spots. That is the only path that fills _attachableEntities
                    // and _placeableBoardPos.
                    if(MatchUtils.IsHand(pos) || pos == BoardPos.Limbo)
                    {
                        UpdateProperties( matchInfo.stateInformation );
                        UpdateAllActions(matchInfo);
                        UpdateActiveActions(matchInfo);
                        UpdateAttachableEntities(matchInfo);
                        UpdatePlaceableBoardPos(matchInfo);
                        UpdateStatusEffects();
                    }
                    else if(pos == BoardPos.Deck || pos == BoardPos.DeckBottom)
                    {
                        UpdateProperties( matchInfo.stateInformation );
                        UpdateAllActions( matchInfo );
                        UpdateActiveActions( matchInfo );
                    }
                }
            }

            // Summary counts for own cards. Whether this log is ever shown is decided later, by
            // UpdateAll's displayLog.
            if( isMyCard )
            {
                RainierServiceLogger.Log( "Rainier SDK Final update results for " + debugCardName +
                   "\n\tCan attach to:" + _attachableEntities.Count +
                   "\n\tCan use actions:" + _activeUsableActions.Count +
                   "\n\tCan place actions:" + _placeableBoardPos.Count,
                   RainierServiceLogger.LogLevel.Debug );
            }
        }

        // Properties are updated whenever a stateInformation is passed in
        internal bool UpdateProperties(StateInformation stateInformation)
        {
            // Returns false and keeps all previous values when the entity or the state is missing.
            // Each getter below is evaluated against the given state, not the board stored
            // elsewhere.
            if( cardEntity == null || stateInformation == null)
                return false;

            cardTyping = cardEntity.GetCardType( stateInformation );
            cardStage = cardEntity.GetCardStage( stateInformation );
            resistanceTyping = cardEntity.GetCardResistance( stateInformation );
            weaknessTyping = cardEntity.GetCardWeakness( stateInformation );
            resistanceAmount = cardEntity.GetResistanceValue(stateInformation);
            weaknessAmount = cardEntity.GetWeaknessValue(stateInformation);
            totalHP = cardEntity.GetTotalHP( stateInformation );
            retreatCost = cardEntity.GetRetreatCost(stateInformation);
            totalEnergy = cardEntity.GetTotalEnergy( stateInformation );
            energyValue = cardEntity.GetEnergyValue( stateInformation );

            return true;
        }

        /// <summary>
        /// Expects cardEntity to resolve, which UpdateCard has already checked. The usable list is
        /// replaced outright, while passives and triggered actions are appended, so a missing
        /// cardSource leaves only the usable list filled.
        /// </summary>
        private void UpdateAllActions( MatchInfo matchInfo )
        {
            _allPossibleUsable = cardEntity.GetUseActions( matchInfo.stateInformation );

            if( cardSource != null )
            {
                // Also grab Passive Abilities
                _allPassives.AddRange( cardEntity.GetPassiveActions( true ) );
                // Also grab Triggered Abilities
                _allTriggered.AddRange( cardSource.triggeredActions );
                // For cases like Argalogi, capture the triggered actions from the attached pokemon.
                if( cardEntity.mainFragmentCard )
                {
                    // Only runs when this card is the main fragment. It appends the triggered
                    // actions of each attached Pokemon that is flagged as an attached fragment, so
                    // they count toward hasAbility below.
                    foreach( var poke in cardEntity.attachedPokemon )
                    {
                        if( poke.attachedFragmentCard )
                        {
                            _allTriggered.AddRange( poke.cardSource.triggeredActions );
                        }
                    }
                }

                // True when any of the three lists holds an action of type UseAbility. For
                // example, one passive ability and no usable ones still gives true.
                hasAbility = _allPassives.Any( x => x.actionType == ActionType.UseAbility ) || _allPossibleUsable.Any( x => x.actionType == ActionType.UseAbility) || _allTriggered.Any( x => x.actionType == ActionType.UseAbility);

                hasDisabledAbility = hasAbility && cardEntity.HasBlockedAbility();
            }
        }

        /// <summary>
        /// Only CardAction instances are considered. Outcomes are requested for every card action,
        /// whether or not it is active, and active ones are appended to _activeUsableActions, which
        /// relies on ClearUsableCardData having run first.
        /// </summary>
        private void UpdateActiveActions(MatchInfo matchInfo)
        {
            // parse all actions for active actions
            foreach( var action in _allPossibleUsable )
            {
                // only show card actions here for now
                if( !(action is CardAction cardAction) )
                    continue;
                // try to add copied outcomes for info on move copied actions like Second Heart
                _cardInfoUpdater.AddAttackOutcomesForCardAction( actionOutcomes, cardAction, cardEntity, matchInfo );

                // check if action is active on this card
                if( _cardInfoUpdater.IsUsableActionActiveOnCard( cardAction, cardEntity, matchInfo ) )
                {
                    // track active actions
                    _activeUsableActions.Add( action );
                }
            }
        }

        /// <summary>
        /// Returns without effect if any argument is null. The target is chosen by this card's own
        /// side: a player 1 card targets p2Active, and any other card targets p1Active. It gives up
        /// when that slot is empty or hidden.
        /// </summary>
        public void AddActionOutcome( bool isCopiedAction, bool selfMeetsEnergyReq, MatchAction originAction, MatchAction copiedAction, MatchInfo matchInfo )
        {
            if( originAction == null || copiedAction == null || matchInfo == null )
                return;

            MatchEntity oppActiveCardEntity;

            // determine if card is attacking opponent
            if( cardEntity.isPlayer1 )
            {
                oppActiveCardEntity = matchInfo.boardState.p2Active;
            }
            else
            {
                oppActiveCardEntity = matchInfo.boardState.p1Active;
            }

            // no opp card or it's privatized
            if( oppActiveCardEntity == null ||
                oppActiveCardEntity.entityID == "PRIVATE" )
            {
                return;
            }
            // The use-card operation is built for originAction, even when the result is filed
            // under copiedAction's source id below.
            var useCardOperation = MatchUserOperations.CreateUseCardOperation( cardEntity.entityID, originAction.actionGuid, matchInfo );
            MatchOperation matchOperation = new MatchOperation( useCardOperation, matchInfo.testMatchOperation );
            var newOperationResults = new List<ActionOutcome>();
            if( isCopiedAction )
            {
                newOperationResults.AddRange( new ActionOutcome( cardEntity.entityID, oppActiveCardEntity.entityID, matchOperation, originAction, copiedAction, selfMeetsEnergyReq ).GetActionOutcome() );
            }
            else
            {
                newOperationResults.AddRange( new ActionOutcome( cardEntity.entityID, oppActiveCardEntity.entityID, matchOperation ).GetActionOutcome() );
            }
            // Results build up under the copied action's actionSourceID. Repeated calls for the
            // same source append more outcomes until ClearUsableCardData runs.
            if( !actionOutcomes.ContainsKey( copiedAction.actionSourceID ) )
                actionOutcomes.Add( copiedAction.actionSourceID, new List<ActionOutcome>() );
            actionOutcomes[copiedAction.actionSourceID].AddRange( newOperationResults );
        }

        private void UpdateAttachableEntities(MatchInfo matchInfo)
        {
            // Only tools, both energy formats and Pokemon can have targets. Every other format
            // returns with the list left empty.
            if( cardFormat != CardFormat.Tool &&
                cardFormat != CardFormat.BasicEnergy &&
                cardFormat != CardFormat.SpecialEnergy &&
                cardFormat != CardFormat.Pokemon )
            {
                return;
            }

            // Get all entities in opponent and own ACTIVE and BENCH spot
            List<MatchEntity> entitiesToCheck = new List<MatchEntity>();
            // Candidates are the viewing player's active center and bench, chosen by the match's
            // isPlayer1 rather than by this card's own side.
            if( MatchService.GetMatchInfo( matchID ).isPlayer1 )
            {
                entitiesToCheck.AddRange( MatchService.GetMatchInfo( matchID ).GetMatchEntities( BoardPos.P1ActiveCenter ) );
                entitiesToCheck.AddRange( MatchService.GetMatchInfo( matchID ).GetMatchEntities( BoardPos.P1All5Benched ) );
            }
            else
            {
                entitiesToCheck.AddRange( MatchService.GetMatchInfo( matchID ).GetMatchEntities( BoardPos.P2ActiveCenter ) );
                entitiesToCheck.AddRange( MatchService.GetMatchInfo( matchID ).GetMatchEntities( BoardPos.P2All5Benched ) );
            }

            foreach( MatchEntity entityToCheck in entitiesToCheck )
            {
                // Non-Pokemon cards are checked as attachments, while Pokemon are checked as
                // evolutions onto each candidate. Both kinds of pass add the candidate's id to the
                // same list.
                if( cardFormat != CardFormat.Pokemon )
                {
                    RainierServiceLogger.Log( "\n^^^^^^^^^^^\nCheck Attach to " + entityToCheck.ToLogString() +
                        "\n\nMatchLogic:", RainierServiceLogger.LogLevel.Debug );
                    // Each candidate is checked on its own, so the list holds every passing entity
                    // id in candidate order.
                    if( MatchUserOperations.CanAttachCard( entityID, entityToCheck.entityID, matchID ) )
                    {
                        _attachableEntities.Add( entityToCheck.entityID );
                        RainierServiceLogger.Log( "\nPassed Attach\nvvvvvvvvvvv", RainierServiceLogger.LogLevel.Debug );
                    }
                    else
                    {
                        RainierServiceLogger.Log( "\nFailed Attach\nvvvvvvvvvvv", RainierServiceLogger.LogLevel.Debug );
                    }
                }
                else
                {
                    RainierServiceLogger.Log( "\n^^^^^^^^^^^\nCheck evolve to " + entityToCheck.ToLogString() +
                        "\n\nMatchLogic:", RainierServiceLogger.LogLevel.Debug );
                    // A passing evolve check is logged with the same "Passed Attach" text as an
                    // attachment.
                    if( MatchUserOperations.CanEvolveCard( entityID, entityToCheck.entityID, matchID ) )
                    {
                        _attachableEntities.Add( entityToCheck.entityID );
                        RainierServiceLogger.Log( "\nPassed Attach\nvvvvvvvvvvv", RainierServiceLogger.LogLevel.Debug );
                    }
                    else
                    {
                        RainierServiceLogger.Log( "\nFailed Attach\nvvvvvvvvvvv", RainierServiceLogger.LogLevel.Debug );
                    }
                }
            }
        }

        private void UpdatePlaceableBoardPos(MatchInfo matchInfo)
        {
            // Only Supporter, Stadium and Pokemon cards can be placed. Other formats leave
            // _placeableBoardPos empty.
            if( cardFormat != CardFormat.Supporter &&
                cardFormat != CardFormat.Stadium &&
                cardFormat != CardFormat.Pokemon )
            {
                return;
            }

            // Pokemon and Supporter cards share one path: the active center is tried first, then
            // the bench.
            if( cardFormat == CardFormat.Pokemon || cardFormat == CardFormat.Supporter )
            {
                RainierServiceLogger.Log( "\n^^^^^^^^^^^\nCheck place active" + cardEntity.ToLogString() +
                    "\n\nMatchLogic:", RainierServiceLogger.LogLevel.Debug );
                // The spot is chosen by the viewing player's side. For player 1, a Pokemon with an
                // empty active spot yields P1ActiveCenter.
                BoardPos whichCenterSpot = (matchInfo.isPlayer1) ? BoardPos.P1ActiveCenter : BoardPos.P2ActiveCenter;
                if( MatchUserOperations.CanPlaceCard( entityID, whichCenterSpot, matchID ) )
                {
                    _placeableBoardPos.Add( whichCenterSpot );
                    RainierServiceLogger.Log( "\nPassed place active\nvvvvvvvvvvv", RainierServiceLogger.LogLevel.Debug );
                    // A successful active placement returns without trying the bench, so the list
                    // holds at most one spot. For example, it holds P1ActiveCenter alone, or
                    // P1All5Benched alone when the active spot is refused.
                    return;
                }
                else
                {
                    RainierServiceLogger.Log( "\nFailed place active\nvvvvvvvvvvv", RainierServiceLogger.LogLevel.Debug );
                }

                RainierServiceLogger.Log( "\n^^^^^^^^^^^\nCheck place bench" + cardEntity.ToLogString() +
                    "\n\nMatchLogic:", RainierServiceLogger.LogLevel.Debug );
                // The bench is checked as one combined position, not slot by slot.
                BoardPos whichBenchSpot = (matchInfo.isPlayer1) ? BoardPos.P1All5Benched : BoardPos.P2All5Benched;
                if( MatchUserOperations.CanPlaceCard( entityID, whichBenchSpot, matchID ) )
                {
                    _placeableBoardPos.Add( whichBenchSpot );
                    RainierServiceLogger.Log( "\nPassed place bench\nvvvvvvvvvvv", RainierServiceLogger.LogLevel.Debug );
                }
                else
                {
                    RainierServiceLogger.Log( "\nFailed place bench\nvvvvvvvvvvv", RainierServiceLogger.LogLevel.Debug );
                }
            }
            else if( cardFormat == CardFormat.Stadium )
            {
                RainierServiceLogger.Log( "\n^^^^^^^^^^^\nCheck place stadium" + cardEntity.ToLogString() +
                    "\n\nMatchLogic:", RainierServiceLogger.LogLevel.Debug );
                // A Stadium card can only ever add BoardPos.Stadium.
                if( MatchUserOperations.CanPlaceCard( entityID, BoardPos.Stadium, matchID ) )
                {
                    RainierServiceLogger.Log( "\nPassed place stadium\nvvvvvvvvvvv", RainierServiceLogger.LogLevel.Debug );
                    _placeableBoardPos.Add( BoardPos.Stadium );
                }
                else
                {
                    RainierServiceLogger.Log( "\nFailed place stadium\nvvvvvvvvvvv", RainierServiceLogger.LogLevel.Debug );
                }
            }
        }

        private void UpdateStatusEffects()
        {
            // Gathers the card's own statuses, then appends those of every attached energy and
            // tool, so effects carried by attachments appear on this card.
            List<AppliedStatusEffect> allStatuses = MatchUserOperations.GetStatusEffects( entityID, matchID );
            // get energy card statuses
            if( cardEntity != null )
            {
                // Each reading of cardEntity here is a fresh lookup; the null check guards the
                // attachment reads against a card that has left the match.
                if( cardEntity.attachedEnergy.Count > 0 )
                {
                    foreach( var energyCard in cardEntity.attachedEnergy )
                    {
                        allStatuses.AddRange( MatchUserOperations.GetStatusEffects( energyCard.entityID, matchID ) );
                    }
                }

                if( cardEntity.attachedTools.Count > 0 )
                {
                    foreach( var toolCard in cardEntity.attachedTools )
                    {
                        allStatuses.AddRange( MatchUserOperations.GetStatusEffects( toolCard.entityID, matchID ) );
                    }
                }
            }

            // Every shown status records its effectID. A displayOnlyOnce status is therefore
            // skipped if any earlier status with the same id was shown, whatever that earlier
            // status's own flag was.
            HashSet<string> effectsTracked = new HashSet<string>();

            // sort statuses postive/negative
            foreach( var status in allStatuses )
            {
                if( status.statusEffect.hideVisualsFromClient )
                {
                    continue;
                }

                // For example, two statuses with id X where only the second is displayOnlyOnce:
                // the first is kept and the second is skipped. If the first is displayOnlyOnce and
                // the second is not, both are kept.
                if( status.statusEffect.displayOnlyOnce && effectsTracked.Contains( status.effectID ) )
                {
                    continue;
                }

                // Hidden statuses never reach this point, so they cannot block a later visible
                // status with the same id.
                effectsTracked.Add( status.effectID );
                // Added before sorting, so allStatusEffects also holds statuses that end up in
                // neither list, such as ApplyEnergy or unknown tags.
                _allStatusEffects.Add( status );

                // The force flags override the type-based sorting below. When both flags are set,
                // forcePositive is checked first and wins.
                if( status.statusEffect.forcePositive )
                {
                    _posStatusEffects.Add( status );
                    continue;
                }
                else if( status.statusEffect.forceNegative )
                {
                    _negStatusEffects.Add( status );
                    continue;
                }

                switch( status.statusEffect.statusEffectType )
                {
                    // ApplyEnergy statuses are listed in allStatusEffects only and are never
                    // marked positive or negative.
                    case StatusEffectKey.ApplyEnergy:
                        continue;
                    case StatusEffectKey.SpecialCondition:
                        // all special conditions are neg
                        _negStatusEffects.Add( status );
                        continue;
                    // A block on one of the listed sub-actions counts as positive, and a block on
                    // any other sub-action counts as negative.
                    case StatusEffectKey.BlockSubAction:
                        var blockedStatus = status.statusEffect as BlockSubActionEffects;
                        // If the effect is not a BlockSubActionEffects, the status stays in
                        // allStatusEffects but goes into neither list.
                        if( blockedStatus == null )
                        {
                            continue;
                        }
                        // The inner switch's continue statements move on to the next status, so
                        // there is no fall-through into the CostReduction case.
                        SubAction.SubActionType blockedEffect = blockedStatus.blockedSubActionType;
                        switch( blockedEffect )
                        {
                            case SubAction.SubActionType.Damage:
                            case SubAction.SubActionType.Bench:
                            case SubAction.SubActionType.Devolve:
                            case SubAction.SubActionType.KO:
                            case SubAction.SubActionType.Discard:
                            case SubAction.SubActionType.DamageCounters:
                            case SubAction.SubActionType.SpecialCondition:
                                _posStatusEffects.Add( status );
                                continue;
                            default:
                                _negStatusEffects.Add( status );
                                continue;
                        }
                    case StatusEffectKey.CostReduction:
                        _posStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.ValueModifier:
                        _negStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.ScalableMod:
                        _negStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.HealPreventionOnDamage:
                        _posStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.Evolve:
                        // The effect's enum value is cast to the tag type of the outer case. Tags
                        // not listed here are left unsorted.
                        switch( (EvolveEffects.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case EvolveEffects.EffectTag.Retreat:
                            case EvolveEffects.EffectTag.Ability:
                                _posStatusEffects.Add( status );
                                continue;
                            case EvolveEffects.EffectTag.Item:
                            case EvolveEffects.EffectTag.Supporter:
                            case EvolveEffects.EffectTag.Benched:
                            case EvolveEffects.EffectTag.Active:
                            case EvolveEffects.EffectTag.Attach:
                            case EvolveEffects.EffectTag.Rare:
                            case EvolveEffects.EffectTag.ActiveThisTurn:
                                _negStatusEffects.Add( status );
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.BlockingSwitch:
                        // This is always positive as being forced to active afaik.
                        _posStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.ModifyDamage:
                        switch( (ModifyDamage.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case ModifyDamage.EffectTag.Increase:
                            case ModifyDamage.EffectTag.Nullification:
                            case ModifyDamage.EffectTag.Reduction:
                            case ModifyDamage.EffectTag.WeakResist:
                                _posStatusEffects.Add( status );
                                continue;
                            case ModifyDamage.EffectTag.Changed:
                            case ModifyDamage.EffectTag.Decrease:
                            case ModifyDamage.EffectTag.Decrease10:
                                _negStatusEffects.Add( status );
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.ModifySpecialConditions:
                        ModifySpecialConditions.EffectTag modifySpecialConditionsTag = (ModifySpecialConditions.EffectTag)status.statusEffect.GetEffectEnumValue();
                        switch( modifySpecialConditionsTag )
                        {
                            // LightningRod/Placeholder for future special conditions
                            case ModifySpecialConditions.EffectTag.BlockBurn:
                            case ModifySpecialConditions.EffectTag.BlockConfusion:
                            case ModifySpecialConditions.EffectTag.BlockParalysis:
                            case ModifySpecialConditions.EffectTag.BlockPoison:
                            case ModifySpecialConditions.EffectTag.BlockSleep:
                                _posStatusEffects.Add( status );
                                continue;

                            // Nitty Gritty
                            case ModifySpecialConditions.EffectTag.BlockToxic:
                            case ModifySpecialConditions.EffectTag.NoSpecialConditions:
                            case ModifySpecialConditions.EffectTag.SpecialConditionSuscep:
                            case ModifySpecialConditions.EffectTag.IncreasePoisonDamage:
                            case ModifySpecialConditions.EffectTag.IncreaseBurnDamage:
                                _negStatusEffects.Add( status );
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.ModifyRetreat:
                        switch( (ModifyRetreat.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case ModifyRetreat.EffectTag.Unknown:
                                continue;
                            case ModifyRetreat.EffectTag.Decrease:
                                // The sign of intVal decides here: a value of 1 goes to the
                                // negative list, while 0 or -1 goes to the positive list.
                                if( status.intVal > 0 )
                                {
                                    _negStatusEffects.Add( status );
                                }
                                else
                                {
                                    _posStatusEffects.Add( status );
                                }
                                continue;
                            case ModifyRetreat.EffectTag.NoRetreat:
                            case ModifyRetreat.EffectTag.Increase:
                                _negStatusEffects.Add( status );
                                continue;
                            case ModifyRetreat.EffectTag.Free:
                            case ModifyRetreat.EffectTag.FreeAbility:
                            case ModifyRetreat.EffectTag.FreeRetreat:
                                _posStatusEffects.Add( status );
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.ModifyMovement:
                        switch( (ModifyMovement.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case ModifyMovement.EffectTag.Unknown:
                                continue;
                            case ModifyMovement.EffectTag.Delevolve:
                            case ModifyMovement.EffectTag.IgnoreActiveSpot:
                                _posStatusEffects.Add( status );
                                continue;
                            case ModifyMovement.EffectTag.BenchOut:
                            case ModifyMovement.EffectTag.ForceActiveFailure:
                            case ModifyMovement.EffectTag.ForceActive:
                            case ModifyMovement.EffectTag.ForceToDeck:
                                _negStatusEffects.Add( status );
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.ModifyEnergyValue:
                        switch( (ModifyEnergyValue.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case ModifyEnergyValue.EffectTag.Unknown:
                                continue;
                            case ModifyEnergyValue.EffectTag.Auto_Colorless:
                            case ModifyEnergyValue.EffectTag.Energy_Multiplier:
                                _posStatusEffects.Add( status );
                                continue;
                            case ModifyEnergyValue.EffectTag.Removed_From_Play:
                                _negStatusEffects.Add( status );
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.ModifyAbilities:
                        _negStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.ModifyAttackCost:
                        switch( (ModifyAttackCost.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case ModifyAttackCost.EffectTag.Unknown:
                                continue;
                            case ModifyAttackCost.EffectTag.Increase:
                                _negStatusEffects.Add( status );
                                continue;
                            case ModifyAttackCost.EffectTag.Decrease3:
                            case ModifyAttackCost.EffectTag.Decrease10:
                            case ModifyAttackCost.EffectTag.Free:
                                _posStatusEffects.Add( status );
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.ModifyHP:
                        switch( (ModifyHP.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case ModifyHP.EffectTag.Unknown:
                                continue;
                            case ModifyHP.EffectTag.Change:
                                // A change of +30 counts as positive and -30 as negative, while
                                // exactly 0 is listed in neither.
                                if( status.intVal > 0 )
                                {
                                    _posStatusEffects.Add( status );
                                }
                                else if( status.intVal < 0 )
                                {
                                    _negStatusEffects.Add( status );
                                }
                                continue;
                            case ModifyHP.EffectTag.Add:
                                _posStatusEffects.Add( status );
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.ModifyPrize:
                        switch( (ModifyPrize.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case ModifyPrize.EffectTag.Unknown:
                                continue;
                            case ModifyPrize.EffectTag.Decrease:
                                // The reverse of the HP rule: intVal 1 is negative, -1 is
                                // positive, and 0 is in neither list.
                                if( status.intVal > 0 )
                                {
                                    _negStatusEffects.Add( status );
                                }
                                else if( status.intVal < 0 )
                                {
                                    _posStatusEffects.Add( status );
                                }
                                continue;
                            case ModifyPrize.EffectTag.Change:
                                // The change is compared with the card's printed prizeValue. With
                                // prizeValue 2, intVal 3 is negative, 1 is positive and 2 is in
                                // neither list.
                                if( status.intVal > cardSource.prizeValue )
                                {
                                    _negStatusEffects.Add( status );
                                }
                                else if( status.intVal < cardSource.prizeValue )
                                {
                                    _posStatusEffects.Add( status );
                                }
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.ModifyWeaknessResistance:
                        // A status whose effect is not a ModifyWeaknessResistance is dropped from
                        // sorting. The pattern variable is needed for the direction flags and
                        // energy types below.
                        if( !(status.statusEffect is ModifyWeaknessResistance modWeakResist) )
                        {
                            continue;
                        }
                        switch( (ModifyWeaknessResistance.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case ModifyWeaknessResistance.EffectTag.Unknown:
                                continue;
                            case ModifyWeaknessResistance.EffectTag.Change10:
                                // Strictly positive values are positive. Zero and negative values
                                // both count as negative.
                                if( status.intVal > 0 )
                                {
                                    _posStatusEffects.Add( status );
                                }
                                else
                                {
                                    _negStatusEffects.Add( status );
                                }
                                continue;
                            case ModifyWeaknessResistance.EffectTag.ChangeTyping:
                            case ModifyWeaknessResistance.EffectTag.NoWeakness:
                                _posStatusEffects.Add( status );
                                continue;
                            case ModifyWeaknessResistance.EffectTag.Add10:
                            case ModifyWeaknessResistance.EffectTag.Remove:
                            case ModifyWeaknessResistance.EffectTag.Typing:
                                _negStatusEffects.Add( status );
                                continue;
                            case ModifyWeaknessResistance.EffectTag.NoResistance:
                                // The direction decides: incoming gives positive and outgoing
                                // gives negative. If both flags are set, incoming wins, and if
                                // neither is set, the status goes into neither list.
                                if( modWeakResist.activeForIncomingActions )
                                {
                                    _posStatusEffects.Add( status );
                                }
                                else if( modWeakResist.activeForOutgoingActions )
                                {
                                    _negStatusEffects.Add( status );
                                }
                                continue;
                            case ModifyWeaknessResistance.EffectTag.WeakAgainst:
                                // This mirrors NoResistance with the signs reversed: incoming is
                                // negative and outgoing is positive.
                                if( modWeakResist.activeForIncomingActions )
                                {
                                    _negStatusEffects.Add( status );
                                }
                                else if( modWeakResist.activeForOutgoingActions )
                                {
                                    _posStatusEffects.Add( status );
                                }
                                continue;
                            case ModifyWeaknessResistance.EffectTag.AddWeakness:
                                // An empty energyTypes set counts as negative for AddWeakness, and
                                // a non-empty one as positive. AddResistance below uses the
                                // opposite rule.
                                if( modWeakResist.energyTypes.Count == 0 )
                                {
                                    _negStatusEffects.Add( status );
                                }
                                else
                                {
                                    _posStatusEffects.Add( status );
                                }
                                continue;
                            case ModifyWeaknessResistance.EffectTag.AddResistance:
                                if( modWeakResist.energyTypes.Count == 0 )
                                {
                                    _posStatusEffects.Add( status );
                                }
                                else
                                {
                                    _negStatusEffects.Add( status );
                                }
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.DisablePokemonPower:
                        _posStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.LandingDamageProtection:
                        _posStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.DisableItem:
                        _posStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.PokemonCanEvolveThisTurn:
                        _posStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.AppearOnTV:
                        // Sorting is handed to the updater, and the status is also wrapped for the
                        // visual list.
                        _cardInfoUpdater.AddAppliedStatusEffectToPositiveOrNegativeList( status, _posStatusEffects, _negStatusEffects );
                        // The direct cast requires this status's effect to be a VFXEffect; any
                        // other type throws InvalidCastException.
                        var conMod = TypedAppliedStatusEffect<VFXEffect>.GetInstance( status, (VFXEffect)status.statusEffect );
                        _visualStatusEffects.Add( conMod );
                        continue;
                    case StatusEffectKey.ModifyGX:
                        switch( (ModifyGX.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case ModifyGX.EffectTag.Remove:
                                continue;
                            case ModifyGX.EffectTag.CreateInstance:
                                _posStatusEffects.Add( status );
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.CardPlayEffects:
                        switch( (CardPlayEffects.EffectTag)status.statusEffect.GetEffectEnumValue() )
                        {
                            case CardPlayEffects.EffectTag.PlayActiveCenter:
                                continue;
                            case CardPlayEffects.EffectTag.PlayBenched:
                                _posStatusEffects.Add( status );
                                continue;
                            default:
                                continue;
                        }
                    case StatusEffectKey.BattlefieldReplacementEffects:
                        _posStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.PointsModifier:
                        _posStatusEffects.Add( status );
                        continue;
                    case StatusEffectKey.ModifyShuffleOnRetreat:
                        _posStatusEffects.Add( status );
                        continue;
                    default:
                        // Types not listed above are handed to the updater, which decides between
                        // the two lists.
                        _cardInfoUpdater.AddAppliedStatusEffectToPositiveOrNegativeList( status, _posStatusEffects, _negStatusEffects );
                        continue;
                }
            }
        }

        public bool CheckIfActionCausesGameOver( MatchAction action )
        {
            // Returns false, with a debug log, when the entity is missing or hidden as PRIVATE.
            if( cardEntity == null || cardEntity.entityID == "PRIVATE" )
            {
                RainierServiceLogger.Log( "Cannot run simulation on a null or privatized card entity", RainierServiceLogger.LogLevel.Debug );
                return false;
            }
            // The match is taken to exist here, since cardEntity just resolved through it. The
            // board state is fetched once and passed to the action together with the entity.
            MatchBoard board = MatchService.GetMatchInfo( matchID ).GetBoardState();
            if( board == null )
            {
                RainierServiceLogger.Log( "Cannot run simulation on a null match board", RainierServiceLogger.LogLevel.Debug );
                return false;
            }
            return action.CanCauseSelfLoss( board, cardEntity );
        }

        public string GetAttackEnergyCost(CardAction cardAction)
        {
            // C# evaluates the call first, so additionalCost is already assigned when it is
            // appended to the first cost entry. The returned collection needs at least one entry.
            return cardEntity.GetAllEnergyCostsForAction( MatchService.GetMatchInfo( matchID ).stateInformation, cardAction, out string additionalCost, null)[0] + additionalCost;
        }

        public int GetAttackDamage(CardAction cardAction)
        {
            return 0;
        }

        public MatchAction GetActionByGUID(string actionGuid)
        {
            // Returns null when the card entity cannot be resolved.
            return cardEntity?.GetActionByGUID(actionGuid);
        }

        public int GetStatusEffectDamage( StatusEffect _statusEffect )
        {
            // Sums intVal over the cached allStatusEffects, so it reflects the last
            // UpdateStatusEffects call. Hidden and deduplicated statuses are not counted.
            int retVal = 0;
            // Stays Unknown for inputs of any other type, and also for ModifySpecialConditions
            // tags that have no mapping.
            SpecialConditionEffect.EffectTag filterEffectType = SpecialConditionEffect.EffectTag.Unknown;
            switch(_statusEffect.statusEffectType)
            {
                case StatusEffectKey.SpecialCondition:
                    filterEffectType = (SpecialConditionEffect.EffectTag)_statusEffect.GetEffectEnumValue();
                    break;
                case StatusEffectKey.ModifySpecialConditions:
                    filterEffectType = ModifyEffectTagToSpecialConditionEffectTag((ModifySpecialConditions.EffectTag)_statusEffect.GetEffectEnumValue());
                    break;
                default:
                    break;
            }
            // For example, with BlockSleep as input, the filter is Sleep. A SpecialCondition Sleep
            // status with intVal 20 plus a BlockSleep status with intVal 10 gives 30.
            foreach(var statusEffect in allStatusEffects)
            {
                switch(statusEffect.statusEffect.statusEffectType)
                {
                    case StatusEffectKey.SpecialCondition:
                        if(filterEffectType == (SpecialConditionEffect.EffectTag)statusEffect.statusEffect.GetEffectEnumValue())
                        {
                            retVal += statusEffect.intVal;
                        }
                        break;
                    case StatusEffectKey.ModifySpecialConditions:
                        // Every ModifySpecialConditions tag other than BlockParalysis and
                        // BlockSleep maps to Unknown. With an Unknown filter, tags such as
                        // BlockBurn therefore match and are summed.
                        if(IsStatusForSpecialCondition(filterEffectType, statusEffect))
                        {
                            retVal += statusEffect.intVal;
                        }
                        break;
                    default:
                        break;
                }
            }
            return retVal;
        }

        SpecialConditionEffect.EffectTag ModifyEffectTagToSpecialConditionEffectTag(ModifySpecialConditions.EffectTag effectTag)
        {
            // Only two tags have a counterpart. Every other tag, including BlockBurn and
            // BlockPoison, returns Unknown.
            switch(effectTag)
            {
                case ModifySpecialConditions.EffectTag.BlockParalysis:
                    return SpecialConditionEffect.EffectTag.Paralysis;
                case ModifySpecialConditions.EffectTag.BlockSleep:
                    return SpecialConditionEffect.EffectTag.Sleep;
                default:
                    return SpecialConditionEffect.EffectTag.Unknown;
            }
        }

        bool IsStatusForSpecialCondition(SpecialConditionEffect.EffectTag tag, AppliedStatusEffect appliedStatus)
        {
            // Casts the status's enum value to the ModifySpecialConditions tag type and compares
            // its mapped condition with the requested one.
            if(tag == ModifyEffectTagToSpecialConditionEffectTag((ModifySpecialConditions.EffectTag)appliedStatus.statusEffect.GetEffectEnumValue()))
            {
                return true;
            }
            return false;
        }
    }
}
