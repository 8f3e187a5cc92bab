/*
 * Answers UI-side questions about card actions by combining local board-position checks with calls
 * into MatchUserOperations: whether an action is usable now, which attack outcomes to record, and
 * how selection options become outcomes on a card info. Attack-related methods share one rule: the
 * target is always the opposing player's active entity, and it must exist and must not have the ID
 * "PRIVATE" before anything else runs. Outcome lists are built up in caller-owned collections, so
 * repeated calls accumulate rather than replace.
 */
using System.Collections.Generic;
using CardDatabase.DataAccess;
using MatchLogic;

namespace RainierClientSDK
{
    public class CardInfoUpdater : ICardInfoUpdater
    {
        public bool IsUsableActionActiveOnCard(CardAction cardAction, CardEntity cardEntity, MatchInfo matchInfo)
        {
            // pings the MLH for CanUseCard and returns the result

            ActionType actionType = cardAction.actionType;
            // Move and EvolveFromHand are rejected up front for an out-of-play card unless the
            // action is flagged to work out of play.
            if (actionType == ActionType.Move || actionType == ActionType.EvolveFromHand)
            {
                if (!cardAction.worksOutOfPlay)
                {
                    if (cardEntity.IsOutOfPlay())
                    {
                        return false;
                    }
                }
            }
            if (actionType == ActionType.PlayFromHand)
            {
                // PlayFromHand is rejected only when all three hold: the card is not in hand, it
                // is out of play, and the action does not work out of play; a card elsewhere on
                // the board passes through.
                if (!MatchUtils.IsHand(cardEntity.currentGamePos)
                    && (MatchUtils.IsOutOfPlay(cardEntity.currentGamePos) && !cardAction.worksOutOfPlay))
                {
                    return false;
                }
            }
            RainierServiceLogger.Log(
                "\n" +
                "^^^^^^^^^^^\n" +
                $"Check use action {cardAction.actionName}\n" +
                "\n" +
                "MatchLogic:", RainierServiceLogger.LogLevel.General);
            // Attacks first need a valid target; if CanUseCard then returns false, control falls
            // through to the final return false without the pass or fail log.
            if (cardAction.actionType == ActionType.Attack)
            {
                if (!IsTargetValid(cardEntity, matchInfo.boardState))
                {
                    return false;
                }
                
                if (MatchUserOperations.CanUseCard(cardEntity.entityID, cardAction.actionGuid, matchInfo.matchID))
                {
                    return true;
                }
            }
            else
            {
                bool canUseCard = MatchUserOperations.CanUseCard(cardEntity.entityID, cardAction.actionGuid, matchInfo.matchID);
                if (canUseCard)
                {
                    RainierServiceLogger.Log(
                    "\n" +
                    "Passed use action\n" +
                    "vvvvvvvvvvv", RainierServiceLogger.LogLevel.General);
                    return true;
                }
                else
                {
                    RainierServiceLogger.Log(
                    "\n" +
                    "Failed use action\n" +
                    "vvvvvvvvvvv", RainierServiceLogger.LogLevel.General);
                }
            }

            return false;
        }

        private static bool IsTargetValid(CardEntity cardEntity, MatchBoard matchBoard)
        {
            MatchEntity selectedEntity = GetTargetOfAttack(cardEntity, matchBoard);
            
            // A null target means the opponent has no active entity.
            if (selectedEntity == null || selectedEntity.entityID == "PRIVATE")
            {
                return false;
            }

            return true;
        }

        private static MatchEntity GetTargetOfAttack(CardEntity cardEntity, MatchBoard matchBoard)
        {
            MatchEntity selectedEntity;
            // Player 1's card targets p2Active and any other card targets p1Active, so the target
            // is always the opponent's active slot.
            if (cardEntity.isPlayer1)
            {
                selectedEntity = matchBoard.p2Active;
            }
            else
            {
                selectedEntity = matchBoard.p1Active;
            }

            return selectedEntity;
        }

        public void AddAttackOutcomesForCardAction(Dictionary<string, List<ActionOutcome>> attackOutcomes, CardAction cardAction, CardEntity cardEntity, MatchInfo matchInfo)
        {
            if (cardAction.actionType != ActionType.Attack)
            {
                return;
            }

            // This check also guarantees GetTargetOfAttack returns non-null below, where its
            // entityID is read without a null test.
            if (!IsTargetValid(cardEntity, matchInfo.boardState))
            {
                return;
            }

            if (!ShouldCalculateAttackOutcome(cardAction, cardEntity))
            {
                return;
            }

            // The use-card operation is wrapped with the match's test operation, and ActionOutcome
            // derives the results from it together with the attacker and target IDs.
            var op = new MatchOperation(MatchUserOperations.CreateUseCardOperation(cardEntity.entityID, cardAction.actionGuid, matchInfo), matchInfo.testMatchOperation);

            var actionOutcomes = new ActionOutcome(cardEntity.entityID, GetTargetOfAttack(cardEntity, matchInfo.boardState).entityID, op).GetActionOutcome();

            // Outcomes are grouped by the action's source ID; the list is created on first sight,
            // and later calls for the same source append to it.
            if (!attackOutcomes.ContainsKey(cardAction.actionSourceID))
            {
                attackOutcomes.Add(cardAction.actionSourceID, new List<ActionOutcome>());
            }
            attackOutcomes[cardAction.actionSourceID].AddRange(actionOutcomes);
        }

        static bool ShouldCalculateAttackOutcome(CardAction cardAction, CardEntity cardEntity)
        {
            // A card in either player's active slot always qualifies; a card on bench1 or bench2
            // qualifies only if the action can be used from the bench; any other position does
            // not.
            return CardIsInActiveSpot(cardEntity) 
                || (CardIsOnBench(cardEntity) && cardAction.canBeUsedOnTheBench);
        }

        private static bool CardIsOnBench(CardEntity cardEntity)
        {
            return cardEntity.currentGamePos == BoardPos.bench1 || cardEntity.currentGamePos == BoardPos.bench2;
        }

        private static bool CardIsInActiveSpot(CardEntity cardEntity)
        {
            return cardEntity.currentGamePos == BoardPos.p1Active || cardEntity.currentGamePos == BoardPos.p2Active;
        }

        public void AddAppliedStatusEffectToPositiveOrNegativeList(
            AppliedStatusEffect appliedStatusEffect, 
            List<AppliedStatusEffect> positiveStatusEffects, 
            List<AppliedStatusEffect> negativeStatusEffects)
        {
            // A null applied effect or a null inner status effect is ignored.
            if (appliedStatusEffect?.statusEffect == null)
            {
                return;
            }

            // Positive is tested first, so an effect reporting both goes only to the positive
            // list, and one reporting neither is added to neither list.
            if (appliedStatusEffect.statusEffect.IsPositiveEffect())
            {
                positiveStatusEffects.Add(appliedStatusEffect);
            }
            else if (appliedStatusEffect.statusEffect.IsNegativeEffect())
            {
                negativeStatusEffects.Add(appliedStatusEffect);
            }
        }

        public void AddActionOutcomesForSelection(string entityID, ActionSelection actionSelection, MatchInfo matchInfo, ICardInfoRetriever cardInfoRetriever)
        {
            if (string.IsNullOrEmpty(entityID) || actionSelection?.options == null)
            {
                return;
            }
            
            ICardInfo cardInfo = null;
            // Linear scan for the first card info whose entityID matches; if none matches, the
            // method returns without touching anything.
            foreach (var individualCardInfo in cardInfoRetriever.GetAllCardInfos())
            {
                if(individualCardInfo.entityID.Equals(entityID))
                {
                    cardInfo = individualCardInfo;
                    break;
                }
            }

            if(cardInfo == null)
            {
                return;
            }
            
            bool isSwapAction = actionSelection.subActionType == SubAction.SubActionType.SwapActive;
            bool canPerformAction = actionSelection.selfMeetsEnergyReqs;
            // With a null matchInfo, both the origin action and each option's action are passed as
            // null.
            CardAction action = matchInfo?.GetAction(actionSelection.selectionOriginActionID) as CardAction;

            // One AddActionOutcome call is made per option, all with the same swap flag, energy
            // flag and origin action; empty options produce no calls.
            foreach (ActionOption actionOption in actionSelection.options)
            {
                cardInfo.AddActionOutcome(isSwapAction, canPerformAction, action, matchInfo?.GetAction(actionOption.actionGUID), matchInfo);
            }
        }
    }
}
