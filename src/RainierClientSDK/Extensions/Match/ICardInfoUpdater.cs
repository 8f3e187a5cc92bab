/*
 * Declares helpers that derive card state from match data. They check whether an action is usable,
 * collect attack outcomes keyed by string, and sort an applied effect into caller-supplied
 * positive or negative lists. They also record outcomes for a selection, resolving cards through
 * an ICardInfoRetriever.
 */
namespace RainierClientSDK
{
    using System.Collections.Generic;
    using MatchLogic;
    public interface ICardInfoUpdater
    {
        bool IsUsableActionActiveOnCard(CardAction cardAction, CardEntity cardEntity, MatchInfo matchInfo);

        void AddAttackOutcomesForCardAction(
            Dictionary<string, List<ActionOutcome>> attackOutcomes,
            CardAction cardAction,
            CardEntity cardEntity,
            MatchInfo matchInfo
        );

        void AddAppliedStatusEffectToPositiveOrNegativeList(
            AppliedStatusEffect appliedStatusEffect,
            List<AppliedStatusEffect> positiveStatusEffects,
            List<AppliedStatusEffect> negativeStatusEffects
        );

        void AddActionOutcomesForSelection(string entityID, ActionSelection actionSelection, MatchInfo matchInfo, ICardInfoRetriever cardInfoRetriever);
    }
}
