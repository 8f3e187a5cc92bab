/*
 * Keeps one player's view of a match for the game to read: timer fields, the supporter, energy and
 * bench limits, and status effects sorted into positive and negative lists. Nothing about the
 * match is cached; both the playerEntity property and the parameterless Update fetch the MatchInfo
 * from MatchService by matchID on every call. Update clears the three effect lists and rebuilds
 * them from MatchUserOperations.GetStatusEffects, then recomputes the limits from the player
 * entity, and does neither while that entity cannot be found. PlayerInfoStatusEffectUpdater holds
 * the sign-based split used for one prize tag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SharedSDKUtils;
using MatchLogic;
using Debug = System.Diagnostics.Debug;
using ClientNetworking.Models;
using ClientNetworking;
using TimeProvider.source;

namespace RainierClientSDK
{
    /// <summary>
    /// This object holds player information related to a single match of battle. Not all members are intended
    /// to be used by the game.
    /// </summary>
    public class PlayerInfo : IPlayerInfo
    {
        /// <summary>
        /// Game-level data from the server.
        /// </summary>
        public bool timeActive;
        public bool isMyTurn;
        public bool isPlayer1;

        /// <summary>
        /// Remaining seconds; TattleTimers reads these on the opponent's PlayerInfo and starts a
        /// timer only when a value is above zero, so 0 means no timer.
        /// </summary>
        public float matchRemainingTime = 0;
        public float operationRemainingTime = 0;
        /// <summary>
        /// MaxValue until assigned, so HasTimeLeftInMatch reports true for a fresh instance.
        /// </summary>
        public System.DateTime matchFinishTime = DateTime.MaxValue;

        /// <summary>
        /// entityID comes from the details at construction, and matchID is the key that
        /// playerEntity and the parameterless Update pass to MatchService.
        /// </summary>
        public string entityID { get; internal set; }
        public string matchID { get; internal set; }

        /// <summary>
        /// Also used when logging a player that cannot be found, which is skipped if this is null.
        /// </summary>
        public SharedSDKUtils.PlayerDetails details;

        #region Limit values
        /// <summary>
        /// Recomputed on each Update that finds the player entity; when Update returns early they
        /// keep their previous values, which are 0 before the first successful update.
        /// </summary>
        public int supporterLimit { get; private set; }
        public int energyLimit { get; private set; }
        public int benchLimit { get; private set; }
        #endregion

        #region StatusEffects infortmation

        //players have status effects that the game may want to react to.  These collections give the game the data
        //without having to make their own reference to the data model.
        internal List<AppliedStatusEffect> _posStatusEffects = new List<AppliedStatusEffect>();
        /// <summary>
        /// AsReadOnly wraps the live list rather than copying it, so a collection taken earlier
        /// shows the lists being cleared and refilled by the next Update.
        /// </summary>
        public ReadOnlyCollection<AppliedStatusEffect> posStatusEffects => _posStatusEffects.AsReadOnly();

        internal List<AppliedStatusEffect> _negStatusEffects = new List<AppliedStatusEffect>();
        public ReadOnlyCollection<AppliedStatusEffect> negsStatusEffects => _negStatusEffects.AsReadOnly();

        internal List<AppliedStatusEffect> _allStatusEffects = new List<AppliedStatusEffect>();
        /// <summary>
        /// Holds every effect that passes the filters, including those that end up on neither side.
        /// </summary>
        public ReadOnlyCollection<AppliedStatusEffect> allStatusEffects => _allStatusEffects.AsReadOnly();
        #endregion

        #region Convenience properties.
        /// <summary>
        /// details is dereferenced here, so it must not be null; matchID is left unset by the
        /// constructor.
        /// </summary>
        public PlayerInfo(SharedSDKUtils.PlayerDetails details)
        {
            this.details = details;
            this.entityID = details.playerEntityId;
        }

        /// <summary>
        /// Resolved again on every access, which is why UpdateProperties triggers three separate
        /// lookups.
        /// </summary>
        public MatchLogic.PlayerEntity playerEntity
        {
            get
            {
                // No match under matchID yields null rather than an exception.
                MatchInfo matchInfo = MatchService.GetMatchInfo(matchID);
                if (matchInfo == null)
                {
                    return null;
                }

                // The `as` cast also yields null when the entity exists but is not a PlayerEntity.
                MatchLogic.PlayerEntity entity = matchInfo.GetMatchEntity(entityID) as MatchLogic.PlayerEntity;
                // A missing player is only logged at debug level and null is still returned, which
                // Update treats as not loaded yet.
                if (entity == null && details != null)
                {

                    MatchLogic.RainierServiceLogger.Log(
                        "Error: Could not find player:" + entityID + " Name: " + details.playerName,
                        RainierServiceLogger.LogLevel.debug);
                }

                return entity;
            }
        }

        public bool HasTimeLeftInMatch()
        {
            // Uses the time-traveled UTC clock, so shifted test time changes the result. Example:
            // a finish time 30 seconds after now gives 30 and true; a finish time equal to or
            // before now gives false.
            double totalSecsLeftInMatch = (matchFinishTime - TimeProvider.source.DateTimeProvider.UtcNowTimeTraveled).TotalSeconds;
            return totalSecsLeftInMatch > 0;
        }
        #endregion

        #region Internal
        /// <summary>
        /// Convenience form that fetches the MatchInfo by matchID itself before running the full
        /// update.
        /// </summary>
        internal void Update()
        {
            MatchInfo matchInfo = MatchService.GetMatchInfo(matchID);
            Update(matchInfo);
        }

        public void Update(MatchInfo matchInfo)
        {
            //---Don't update if player hasn't loaded yet.
            if (playerEntity == null)
            {
                // The check goes through playerEntity, which looks the match up by matchID rather
                // than using the matchInfo argument; returning here leaves the old lists and
                // limits in place.
                return;
            }

            //---Clear lists before updating.
            _posStatusEffects.Clear();
            _negStatusEffects.Clear();
            _allStatusEffects.Clear();

            // The effects are fetched by IDs inside UpdateStatusEffects, while the limits are read
            // from matchInfo's stateInformation through playerEntity.
            UpdateStatusEffects(matchInfo);
            UpdateProperties(matchInfo);
        }

        private void UpdateProperties(MatchInfo matchInfo)
        {
            // Each playerEntity access repeats the MatchService lookup; the limits assume that
            // lookup still finds the player that Update just checked.
            supporterLimit = playerEntity.GetSupporterLimit(matchInfo.stateInformation);
            energyLimit = playerEntity.GetEnergyLimit(matchInfo.stateInformation);
            benchLimit = playerEntity.GetBenchLimit(matchInfo.stateInformation);
        }

        private void UpdateStatusEffects(MatchInfo matchInfo)
        {
            // The effects come from MatchUserOperations by entity and match ID; matchInfo is used
            // only for the board check below.
            var statusEffectsWithoutDuplicates = MatchUserOperations.GetStatusEffects(entityID, matchID);

            // Collects the effectID of every effect that passes the filters, whether or not it is
            // display-only-once.
            var seenDisplayOnlyOnceStatusEffects = new HashSet<string>();
            // One updater per pass, used only for the ModifyNumberOfPrizesToTake tag.
            var playerInfoStatusEffectUpdator = new PlayerInfoStatusEffectUpdater();

            foreach (var appliedStatusEffect in statusEffectsWithoutDuplicates)
            {
                //--Filter out status effects that we don't want to track.
                if (matchInfo.boardState == null || appliedStatusEffect.appliedByEntityID ==
                    matchInfo.boardState.boardEntity.entityID)
                {
                    // A missing boardState drops every effect in the pass, and any effect applied
                    // by the board entity is always dropped.
                    continue;
                }

                if (appliedStatusEffect.statusEffect.hideVisualsFromClient)
                {
                    // Effects flagged hideVisualsFromClient appear in none of the three lists.
                    continue;
                }

                if (appliedStatusEffect.statusEffect.displayOnlyOnce &&
                    seenDisplayOnlyOnceStatusEffects.Contains(appliedStatusEffect.effectID))
                {
                    continue;
                }

                // Because every kept effect's ID is added here, a later display-only-once effect
                // is dropped even if the earlier one with that ID was an ordinary effect. Example:
                // A, then A marked display-only-once, keeps only the first.
                seenDisplayOnlyOnceStatusEffects.Add(appliedStatusEffect.effectID);

                // Everything past the filters lands in the all list, even when the classification
                // below adds it to neither side or skips out after a failed cast.
                _allStatusEffects.Add(appliedStatusEffect);

                //Let game decide where it wants to place these in the UI, follow their logic.
                if (appliedStatusEffect.statusEffect.forcePositive)
                {
                    // forcePositive is tested first, so an effect with both force flags goes only
                    // to the positive list; either flag bypasses the type switch.
                    _posStatusEffects.Add(appliedStatusEffect);
                    continue;
                }

                if (appliedStatusEffect.statusEffect.forceNegative)
                {
                    _negStatusEffects.Add(appliedStatusEffect);
                    continue;
                }

                // Keys listed below go to a fixed side or branch on their tag or intVal; any key
                // not listed falls to the default and counts as negative.
                switch (appliedStatusEffect.statusEffect.statusEffectType)
                {
                    // Unknown and Unspecified keys go to neither side and stay only in the all
                    // list.
                    case StatusEffectKey.Unknown:
                        break;
                    case StatusEffectKey.Unspecified:
                        break;
                    case StatusEffectKey.Charged:
                        _negStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.BlockSubAction:
                        var blockSubAction = appliedStatusEffect.statusEffect as BlockSubActionEffects;
                        if (blockSubAction == null)
                        {
                            // If the effect is not a BlockSubActionEffects, continue moves to the
                            // next effect without classifying it, but it has already been added to
                            // the all list.
                            continue;
                        }
                        switch (blockSubAction.blockedSubActionType)
                        {
                            // These blocked sub-action types count as positive; every other
                            // blocked type falls to the default and counts as negative.
                            case SubAction.SubActionType.All:
                            case SubAction.SubActionType.None:
                            case SubAction.SubActionType.Unknown:
                            case SubAction.SubActionType.PlayCard:
                            case SubAction.SubActionType.BasicEnergyAttachment:
                            case SubAction.SubActionType.Retreat:
                            case SubAction.SubActionType.Evolve:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                _negStatusEffects.Add(appliedStatusEffect);
                                break;
                        }
                        break;
                    case StatusEffectKey.EnergyAttachment:
                        _posStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.Eraser:
                        _negStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.BlindZone:
                        _posStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.DoubleDethrone:
                        _negStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.EvolveSkip:
                        _negStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.Evolve:
                        // Tagged keys cast GetEffectEnumValue to the enum of the matching effect
                        // class; a tag not listed in an inner switch reaches its default and is
                        // placed on neither side.
                        switch ((EvolveEffects.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case EvolveEffects.EffectTag.CanEvolveFirstTurn:
                            case EvolveEffects.EffectTag.CanEvolveFromDeck:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            case EvolveEffects.EffectTag.CannotEvolveFromBench:
                            case EvolveEffects.EffectTag.CannotEvolveToV:
                            case EvolveEffects.EffectTag.CannotEvolveToVSTAR:
                            case EvolveEffects.EffectTag.CannotEvolveToVMAX:
                            case EvolveEffects.EffectTag.CannotEvolveToGXorTAG:
                            case EvolveEffects.EffectTag.CannotEvolveToADVorMEGA:
                            case EvolveEffects.EffectTag.CannotEvolveToPRIME:
                                _negStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.KOSave:
                        _posStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.Innate:
                        _posStatusEffects.Add(appliedStatusEffect);
                        break;
                    // Tags in this group are split by a fixed list, with no check of intVal.
                    case StatusEffectKey.ModifyDamage:
                        switch ((ModifyDamage.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case ModifyDamage.EffectTag.ReduceDamageTaken:
                            case ModifyDamage.EffectTag.ReduceEffectOfOpponentPokemonToolIncludingOwn:
                            case ModifyDamage.EffectTag.ReduceEffectOfOpponentStadiumDamageModification:
                            case ModifyDamage.EffectTag.ReduceEffectOfOpponentAbilitiesAttacks:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            case ModifyDamage.EffectTag.IngoreRedirectingDamageCounters:
                            case ModifyDamage.EffectTag.MultiplyEffectOfOpponentWeaknessResistanceModifier:
                            case ModifyDamage.EffectTag.MultiplyEffctOfOppNonEffectDamage:
                                _negStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.ModifySpecialConditions:
                        switch ((ModifySpecialConditions.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case ModifySpecialConditions.EffectTag.RenewFromStatusEffectsAndSpeicalConditions:
                            case ModifySpecialConditions.EffectTag.RenewMoreFromStatusEffectsWhenActiveOnBench:
                            case ModifySpecialConditions.EffectTag.AddNegativeConditionDamage:
                            case ModifySpecialConditions.EffectTag.HealStatusEffectsAndSpecialConditionsAtEvolve:
                            case ModifySpecialConditions.EffectTag.RetreatPenalty:
                            case ModifySpecialConditions.EffectTag.PreventPlayerFromAddingSpecialCondtion:
                            case ModifySpecialConditions.EffectTag.PreventEvolutionTakingStatusEffectsAndSpecialConditions:
                            case ModifySpecialConditions.EffectTag.PoisonDamage:
                            case ModifySpecialConditions.EffectTag.BurnDamage:
                            case ModifySpecialConditions.EffectTag.ConfusionDamage:
                                _negStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.ModifyRetreatCost:
                        switch ((ModifyRetreat.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case ModifyRetreat.EffectTag.Unknown:
                                break;
                            case ModifyRetreat.EffectTag.AddFewerRetreatCost:
                                // Sign decides the side: intVal 2 goes negative, while 0 or -1
                                // goes positive because the else also catches zero.
                                if (appliedStatusEffect.intVal > 0)
                                {
                                    _negStatusEffects.Add(appliedStatusEffect);
                                }
                                else
                                {
                                    _posStatusEffects.Add(appliedStatusEffect);
                                }
                                break;
                            case ModifyRetreat.EffectTag.DecreaseRetreatCostToZero:
                                _negStatusEffects.Add(appliedStatusEffect);
                                break;
                            case ModifyRetreat.EffectTag.AddRetreatPenalty:
                            case ModifyRetreat.EffectTag.IncreaseRetreatCost:
                            case ModifyRetreat.EffectTag.PunishRetreatCostToZero:
                            case ModifyRetreat.EffectTag.ToolActionsFree:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.ModifyMovingCards:
                        switch ((ModifyMovement.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case ModifyMovement.EffectTag.Unknown:
                                break;
                            case ModifyMovement.EffectTag.CanPlay1CardFromPlayer:
                            case ModifyMovement.EffectTag.RedirectMovedCards:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            case ModifyMovement.EffectTag.CannotPlayItemsFromPlayer:
                            case ModifyMovement.EffectTag.CannotPlayItemsFromOpponent:
                            case ModifyMovement.EffectTag.DoubleInkDamageFromOpponent:
                            case ModifyMovement.EffectTag.CannotPlayMoreThan3PokemonExStage2asBasicPokemon:
                                _negStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.ModifyEnergyValue:
                        switch ((ModifyEnergyValue.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case ModifyEnergyValue.EffectTag.Unknown:
                                break;
                            case ModifyEnergyValue.EffectTag.AddOneFreeEnergy:
                            case ModifyEnergyValue.EffectTag.CanProvideTwoEnergyFromDiscard:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            case ModifyEnergyValue.EffectTag.ReduceManaValueToOne:
                                _negStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.ModifyAttackCost:
                        switch ((ModifyAttackCost.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case ModifyAttackCost.EffectTag.Unknown:
                                break;
                            // For ModifyAttackCost, only AddFewerEnergyToAttack is negative; the
                            // three colorless tags are positive.
                            case ModifyAttackCost.EffectTag.AddFewerEnergyToAttack:
                                _negStatusEffects.Add(appliedStatusEffect);
                                break;
                            case ModifyAttackCost.EffectTag.AddColorlessToAttack:
                            case ModifyAttackCost.EffectTag.RemoveColorlessFromAttack:
                            case ModifyAttackCost.EffectTag.AddColorlessEnergyForResistance:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.ModifyHPValue:
                        switch ((ModifyHP.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case ModifyHP.EffectTag.Unknown:
                                break;
                            case ModifyHP.EffectTag.IncreaseHP:
                                // Zero matches neither branch, so an IncreaseHP effect with intVal
                                // 0 stays only in the all list; 10 goes positive and -10 negative.
                                if (appliedStatusEffect.intVal > 0)
                                {
                                    _posStatusEffects.Add(appliedStatusEffect);
                                }
                                else if (appliedStatusEffect.intVal < 0)
                                {
                                    _negStatusEffects.Add(appliedStatusEffect);
                                }
                                break;
                            case ModifyHP.EffectTag.IncreaseOpponentAttackDamage:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.ModifyPrize:
                        switch ((ModifyPrize.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case ModifyPrize.EffectTag.Unknown:
                                break;
                            case ModifyPrize.EffectTag.ModifyPrizeValue:
                                // Reads only the first affected location, so entityLocations must
                                // hold at least one entry. A bench target flips the sign rule:
                                // intVal 1 is negative on the bench and positive elsewhere, and 0
                                // goes to neither side in both branches.
                                if (appliedStatusEffect.statusEffect.affectedTargets.entityLocations[0].category == EntityCategory.Bench)
                                {
                                    if (appliedStatusEffect.intVal > 0)
                                    {
                                        _negStatusEffects.Add(appliedStatusEffect);
                                    }
                                    else if (appliedStatusEffect.intVal < 0)
                                    {
                                        _posStatusEffects.Add(appliedStatusEffect);
                                    }
                                }
                                else
                                {
                                    if (appliedStatusEffect.intVal > 0)
                                    {
                                        _posStatusEffects.Add(appliedStatusEffect);
                                    }
                                    else if (appliedStatusEffect.intVal < 0)
                                    {
                                        _negStatusEffects.Add(appliedStatusEffect);
                                    }
                                }
                                break;
                            case ModifyPrize.EffectTag.TakeTwoPrizeForOpponentKnockOut:
                                // The threshold is 1, not 0: intVal 2 goes negative, while 1, 0 or
                                // anything lower goes positive.
                                if (appliedStatusEffect.intVal > 1)
                                {
                                    _negStatusEffects.Add(appliedStatusEffect);
                                }
                                else
                                {
                                    _posStatusEffects.Add(appliedStatusEffect);
                                }
                                break;
                            case ModifyPrize.EffectTag.ModifyNumberOfPrizesToTake:
                                // Delegated to the updater, which appends to these same lists by
                                // the sign of intVal.
                                playerInfoStatusEffectUpdator.UpdateModifyPlayerPrizesToTakeStatusEffect(appliedStatusEffect, _posStatusEffects, _negStatusEffects);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.ModifyWeaknessResistance:
                        var modifyWeaknessResistance = appliedStatusEffect.statusEffect as ModifyWeaknessResistance;
                        if (modifyWeaknessResistance == null)
                        {
                            // A failed cast skips classification, though the effect stays in the
                            // all list.
                            continue;
                        }
                        // The tag comes from the interface call, while the cast result is kept for
                        // energyTypes in the removal cases.
                        var effectType = (ModifyWeaknessResistance.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue();
                        switch (effectType)
                        {
                            case ModifyWeaknessResistance.EffectTag.Unknown:
                                break;
                            case ModifyWeaknessResistance.EffectTag.ModifyWeaknessValue:
                                // Unlike the HP case, zero is not dropped: intVal 1 goes positive,
                                // and 0 or -1 goes negative.
                                if (appliedStatusEffect.intVal > 0)
                                {
                                    _posStatusEffects.Add(appliedStatusEffect);
                                }
                                else
                                {
                                    _negStatusEffects.Add(appliedStatusEffect);
                                }
                                break;
                            case ModifyWeaknessResistance.EffectTag.ResistToAttacksFromPoke1:
                            case ModifyWeaknessResistance.EffectTag.ResistChargedPokemonFromOpponentPokemonExAsActiveAttacker:
                            case ModifyWeaknessResistance.EffectTag.ResistPokemonIncludingOppFromOpponentPokemonAsAttacker:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            case ModifyWeaknessResistance.EffectTag.WeakToAttacksFromPoke1:
                            case ModifyWeaknessResistance.EffectTag.RedirectAndMultiplyNonEffectDamage:
                            case ModifyWeaknessResistance.EffectTag.RedirectNonEffectDamageFromOppPokemonAsAttacker:
                            case ModifyWeaknessResistance.EffectTag.DecreaseResistanceValueOfAllAginstPokemon:
                                _negStatusEffects.Add(appliedStatusEffect);
                                break;
                            case ModifyWeaknessResistance.EffectTag.RemoveWeakness:
                                // RemoveWeakness and RemoveResistance read energyTypes in opposite
                                // ways: an empty list puts RemoveWeakness on the negative side and
                                // RemoveResistance on the positive side, and a non-empty list
                                // reverses both.
                                if (modifyWeaknessResistance.energyTypes.Count == 0)
                                {
                                    _negStatusEffects.Add(appliedStatusEffect);
                                }
                                else
                                {
                                    _posStatusEffects.Add(appliedStatusEffect);
                                }                                
                                break;
                            case ModifyWeaknessResistance.EffectTag.RemoveResistance:
                                if (modifyWeaknessResistance.energyTypes.Count == 0)
                                {
                                    _posStatusEffects.Add(appliedStatusEffect);
                                }
                                else
                                {
                                    _negStatusEffects.Add(appliedStatusEffect);
                                }
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.ModifyAbility:
                        _posStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.ModifyAttack:
                        _posStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.ModifyDraw:
                        _posStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.ModifyDamageCounters:
                        _posStatusEffects.Add(appliedStatusEffect);
                        break;
                    case StatusEffectKey.ModifyGX:
                        // Only the CanUseGX tag is shown, as positive; any other ModifyGX tag goes
                        // to neither side.
                        switch ((ModifyGX.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case ModifyGX.EffectTag.Unknown:
                                break;
                            case ModifyGX.EffectTag.CanUseGX:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.CardPlayEffects:
                        switch ((CardPlayEffects.EffectTag)appliedStatusEffect.statusEffect.GetEffectEnumValue())
                        {
                            case CardPlayEffects.EffectTag.Unknown:
                                break;
                            case CardPlayEffects.EffectTag.CannotPlaySupportersFromPlayer:
                                _posStatusEffects.Add(appliedStatusEffect);
                                break;
                            default:
                                break;
                        }
                        break;
                    case StatusEffectKey.Protection:
                        _posStatusEffects.Add(appliedStatusEffect);
                        break;

                    default:
                        // Any StatusEffectKey without a case above is shown as negative rather
                        // than hidden.
                        _negStatusEffects.Add(appliedStatusEffect);
                        break;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds no state; UpdateStatusEffects creates one per pass and passes in its own lists to be
    /// appended to.
    /// </summary>
    public class PlayerInfoStatusEffectUpdater
    {
        public void UpdateModifyPlayerPrizesToTakeStatusEffect(AppliedStatusEffect appliedStatusEffect, List<AppliedStatusEffect> positiveStatusEffects, List<AppliedStatusEffect> negativeStatusEffects)
        {
            // A null effect is ignored; the two lists are not checked and must be non-null.
            if(appliedStatusEffect == null)
            {
                return;
            }

            // intVal 1 goes positive, -1 goes negative, and 0 goes to neither list.
            if (appliedStatusEffect.intVal > 0)
            {
                positiveStatusEffects.Add(appliedStatusEffect);
            }
            else if (appliedStatusEffect.intVal < 0)
            {
                negativeStatusEffects.Add(appliedStatusEffect);
            }
        }
    }
}
