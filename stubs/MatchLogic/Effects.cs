// Stand-in for the card game's rules engine (MatchLogic): status effects, as a board carries them (the plain rules apply none).
using System.Collections.Generic;

namespace MatchLogic
{
    public class StatusEffect
    {
        public StatusEffectKey statusEffectType;
        // The value of the EffectTag enum of the effect's family (ModifyHP.EffectTag...).
        public int effectTag;
        public bool hideVisualsFromClient;
        public bool displayOnlyOnce;
        public bool forcePositive;
        public bool forceNegative;
        public bool positive;
        public EffectTargets affectedTargets = new EffectTargets();

        public int GetEffectEnumValue() => effectTag;

        public bool IsPositiveEffect() => forcePositive || (positive && !forceNegative);

        public bool IsNegativeEffect() => forceNegative || (!positive && !forcePositive);
    }

    public class EffectTargets
    {
        public List<EntityLocation> entityLocations = new List<EntityLocation>();
    }

    public class EntityLocation
    {
        public EntityCategory category;
    }

    public class AppliedStatusEffect
    {
        public string appliedByEntityID;
        public string effectID;
        public int intVal;
        public StatusEffect statusEffect;
    }

    public class TypedAppliedStatusEffect<T> : AppliedStatusEffect where T : StatusEffect
    {
        public static TypedAppliedStatusEffect<T> GetInstance(AppliedStatusEffect applied, T effect)
        {
            return new TypedAppliedStatusEffect<T>
            {
                appliedByEntityID = applied.appliedByEntityID,
                effectID = applied.effectID,
                intVal = applied.intVal,
                statusEffect = effect,
            };
        }
    }

    public class BlockSubActionEffects : StatusEffect
    {
        public SubAction.SubActionType blockedSubActionType;
    }

    public class ModifyWeaknessResistance : StatusEffect
    {
        public enum EffectTag
        {
            Unknown, ModifyWeaknessValue, ResistToAttacksFromPoke1, ResistChargedPokemonFromOpponentPokemonExAsActiveAttacker,
            ResistPokemonIncludingOppFromOpponentPokemonAsAttacker, WeakToAttacksFromPoke1, RedirectAndMultiplyNonEffectDamage,
            RedirectNonEffectDamageFromOppPokemonAsAttacker, DecreaseResistanceValueOfAllAginstPokemon, RemoveWeakness, RemoveResistance,
            Change10, ChangeTyping, NoWeakness, Add10, Remove, Typing, NoResistance, WeakAgainst, AddWeakness, AddResistance,
        }

        public List<EnergyType> energyTypes = new List<EnergyType>();
        public bool activeForIncomingActions;
        public bool activeForOutgoingActions;
    }

    public class VFXEffect : StatusEffect
    {
    }

    public class SubAction
    {
        public enum SubActionType
        {
            All, None, Unknown, PlayCard, BasicEnergyAttachment, Retreat, Evolve, Damage, Bench, Devolve, KO, Discard,
            DamageCounters, SpecialCondition, SwapActive, SubAction_Reload_Bullets,
        }
    }

    // The effect families; each names the EffectTag values of its effects.
    public class CardPlayEffects
    {
        public enum EffectTag { Unknown, CannotPlaySupportersFromPlayer, PlayActiveCenter, PlayBenched }
    }

    public class EvolveEffects
    {
        public enum EffectTag
        {
            CanEvolveFirstTurn, CanEvolveFromDeck, CannotEvolveFromBench, CannotEvolveToV, CannotEvolveToVSTAR, CannotEvolveToVMAX,
            CannotEvolveToGXorTAG, CannotEvolveToADVorMEGA, CannotEvolveToPRIME,
            Retreat, Ability, Item, Supporter, Benched, Active, Attach, Rare, ActiveThisTurn,
        }
    }

    public class ModifyAttackCost
    {
        public enum EffectTag
        {
            Unknown, AddFewerEnergyToAttack, AddColorlessToAttack, RemoveColorlessFromAttack, AddColorlessEnergyForResistance,
            Increase, Decrease3, Decrease10, Free,
        }
    }

    public class ModifyDamage
    {
        public enum EffectTag
        {
            ReduceDamageTaken, ReduceEffectOfOpponentPokemonToolIncludingOwn, ReduceEffectOfOpponentStadiumDamageModification,
            ReduceEffectOfOpponentAbilitiesAttacks, IngoreRedirectingDamageCounters, MultiplyEffectOfOpponentWeaknessResistanceModifier,
            MultiplyEffctOfOppNonEffectDamage,
            Increase, Nullification, Reduction, WeakResist, Changed, Decrease, Decrease10,
        }
    }

    public class ModifyEnergyValue
    {
        public enum EffectTag
        {
            Unknown, AddOneFreeEnergy, CanProvideTwoEnergyFromDiscard, ReduceManaValueToOne, Auto_Colorless, Energy_Multiplier, Removed_From_Play,
        }
    }

    public class ModifyGX
    {
        public enum EffectTag { Unknown, CanUseGX, Remove, CreateInstance }
    }

    public class ModifyHP
    {
        public enum EffectTag { Unknown, IncreaseHP, IncreaseOpponentAttackDamage, Change, Add }
    }

    public class ModifyMovement
    {
        public enum EffectTag
        {
            Unknown, CanPlay1CardFromPlayer, RedirectMovedCards, CannotPlayItemsFromPlayer, CannotPlayItemsFromOpponent,
            DoubleInkDamageFromOpponent, CannotPlayMoreThan3PokemonExStage2asBasicPokemon,
            Delevolve, IgnoreActiveSpot, BenchOut, ForceActiveFailure, ForceActive, ForceToDeck,
        }
    }

    public class ModifyPrize
    {
        public enum EffectTag { Unknown, ModifyPrizeValue, TakeTwoPrizeForOpponentKnockOut, ModifyNumberOfPrizesToTake, Decrease, Change }
    }

    public class ModifyRetreat
    {
        public enum EffectTag
        {
            Unknown, AddFewerRetreatCost, DecreaseRetreatCostToZero, AddRetreatPenalty, IncreaseRetreatCost, PunishRetreatCostToZero,
            ToolActionsFree, Decrease, NoRetreat, Increase, Free, FreeAbility, FreeRetreat,
        }
    }

    public class ModifySpecialConditions
    {
        public enum EffectTag
        {
            RenewFromStatusEffectsAndSpeicalConditions, RenewMoreFromStatusEffectsWhenActiveOnBench, AddNegativeConditionDamage,
            HealStatusEffectsAndSpecialConditionsAtEvolve, RetreatPenalty, PreventPlayerFromAddingSpecialCondtion,
            PreventEvolutionTakingStatusEffectsAndSpecialConditions, PoisonDamage, BurnDamage, ConfusionDamage,
            BlockBurn, BlockConfusion, BlockParalysis, BlockPoison, BlockSleep, BlockToxic, NoSpecialConditions,
            SpecialConditionSuscep, IncreasePoisonDamage, IncreaseBurnDamage,
        }
    }

    public class SpecialConditionEffect
    {
        public enum EffectTag { Unknown, Paralysis, Sleep }
    }
}
