/*
 * Exposes one card's view during a match: its identity and source, board position and ownership,
 * and kind flags. It also holds status effects split into positive and negative collections, plus
 * sets of energy types for typing, weakness and resistance. Beyond the ICardEntityProvider
 * members, it adds hooks that record action outcomes and refresh the card.
 */
namespace RainierClientSDK
{
    using System.Collections.ObjectModel;
    using System.Collections.Generic;

    using MatchLogic;
    public interface ICardInfo : ICardEntityProvider
    {
        public string entityID { get; }
        public string cardSourceID { get; }
        public CardSource cardSource { get; }
        public CardFormat cardFormat { get; }
        public BoardPos currentPos { get; }
        public bool isMyCard { get; }
        public bool isEnergy { get; }
        public bool isPokemon { get; }
        public bool isTrainer { get; }

        /// <summary>
        /// Status effects are read-only collections, so callers cannot change them through this
        /// interface.
        /// </summary>
        ReadOnlyCollection<AppliedStatusEffect> posStatusEffects { get; }
        ReadOnlyCollection<AppliedStatusEffect> negsStatusEffects { get; }

        public HashSet<EnergyType> weaknessTyping { get; }
        public HashSet<EnergyType> resistanceTyping { get; }
        public HashSet<EnergyType> cardTyping { get; }

        public void AddActionOutcome(
            bool isCopiedAction,
            bool selfMeetsEnergyReq,
            MatchAction originAction,
            MatchAction copiedAction,
            MatchInfo matchInfo
        );

        public void UpdateCard();
    }
}
