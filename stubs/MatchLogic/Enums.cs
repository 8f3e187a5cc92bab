// Stand-in for the card game's rules engine (MatchLogic): the enums of the match vocabulary.
namespace MatchLogic
{
    // The files name positions in several vocabularies: per-player zones (p1Hand...), which cards store as their
    // position; other spellings of the same zone share its value; unprefixed zones (Hand, Deck, ActiveW...) name
    // the zone of both players. P1_RETREAT/P2_RETREAT hold the cards that may retreat: none, the stand-in has no retreat.
    public enum BoardPos
    {
        UNKNOWN,
        board,
        p1Deck, p2Deck, p1Hand, p2Hand,
        p1Active, p2Active, p1Bench, p2Bench,
        p1Prize, p2Prize, p1Discard, p2Discard, p1LostZone, p2LostZone,
        p1HiddenPending, p2HiddenPending, p1VisiblePending, p2VisiblePending,
        stadium,
        P1_ACTIVE = p1Active, P2_ACTIVE = p2Active, P1ActiveCenter = p1Active, P2ActiveCenter = p2Active,
        bench1 = p1Bench, bench2 = p2Bench, P1All5Benched = p1Bench, P2All5Benched = p2Bench,
        P1Discard = p1Discard, P2Discard = p2Discard, Stadium = stadium,
        P1_RETREAT, P2_RETREAT,
        Hand, Deck, DeckBottom, Discard, Prizes, LostZone, Limbo, NotInGame, ActiveW, BenchW,
    }

    public enum MetaDataKey
    {
        ActivePlayerID, PlayerNumber, MatchMode, TurnNumber, GamePhase, isPlayer1Turn, round, isFromOriginalDeck,
    }

    public enum GameMode
    {
        local_pvp, GameMode_Online, BattleRoyale, Standard, QuickPlay, Tutorial, Ranked,
        Constructed, NormalDuel, ComplexDuel, HighLever, SealedDuel,
    }

    public enum GameplayType { Test, FreeMatch, CustomMatch, FRIEND }

    public enum MatchMode { None, Tutorial }

    public enum MatchEventType { TRIGGERED }

    // Setup while both players choose their active card; DrawStep once the turns have begun.
    public enum MatchGamePhase { Setup, DrawStep }

    public enum OperationType
    {
        USE_ACTION, PLACE_CARD, ATTACH_CARD, EVOLVE_CARD, END_TURN, END_TURN_TIMEOUT, RETREAT, CONCEDE, UpdateCustomizations,
        CLICK, DRAG, ATTACK, TARGET, DAMAGE, END, SUSPEND, UPDATE_RESULTS, UPDATE_PLAYER_SELECTION, NULL, FORFIEIT_GAME,
        OperationType_PlayCard, OperationType_MoveCard, OperationType_Attack, OperationType_Damage, OperationType_RemoveCard,
        OperationType_EndTurn, OperationType_EndRound, OperationType_GameOver, OperationType_Forfeit, OperationType_None,
        OperationType_HealthPoint, OperationType_MatchInProgress,
    }

    // Server side: Waiting (queued), HasUpdates (a selection is pending), Complete, Error.
    // Client side (MatchOperationResult.operationStatus): ChooseDefinition = the recipient is to act or choose,
    // Choose = the opponent is choosing, Waiting = the opponent's turn, Success = the game is over;
    // OperationStatus_INPROGRESS is ChooseDefinition, the status on which the client keeps an open selection.
    public enum OperationStatus
    {
        Waiting, HasUpdates, Complete, Error,
        Success, Choose, ChooseDefinition, Revise, BadAction, Select, OperationStatus_INPROGRESS = ChooseDefinition,
    }

    public enum ActionType
    {
        Attack, UseAbility, Move, EvolveFromHand, PlayFromHand,
        AttackAction = Attack, AbilityAction = UseAbility,
    }

    public enum CardFormat
    {
        Pokemon, BasicEnergy, SpecialEnergy, Item, Supporter, Tool, Stadium, AceSpec,
        Single = BasicEnergy, Special = SpecialEnergy,
    }

    public enum CardStage { Basic, Baby, Stage1, Stage2, Ex }

    // Each value is the letter that stands for one unit of that energy in energy strings ("LLC").
    public enum EnergyType
    {
        Colorless = 'C', Grass = 'G', Fire = 'R', Water = 'W', Lightning = 'L', Fighting = 'F',
    }

    public enum EntityCategory { Bench }

    public enum StatusEffectKey
    {
        Unknown, Unspecified, Charged, BlockSubAction, EnergyAttachment, Eraser, BlindZone, DoubleDethrone, EvolveSkip, Evolve,
        KOSave, Innate, ModifyDamage, ModifySpecialConditions, ModifyRetreatCost, ModifyMovingCards, ModifyEnergyValue,
        ModifyAttackCost, ModifyHPValue, ModifyPrize, ModifyWeaknessResistance, ModifyAbility, ModifyAttack, ModifyDraw,
        ModifyDamageCounters, ModifyGX, CardPlayEffects, Protection,
        ApplyEnergy, SpecialCondition, CostReduction, ValueModifier, ScalableMod, HealPreventionOnDamage, BlockingSwitch,
        ModifyRetreat, ModifyMovement, ModifyAbilities, ModifyHP, DisablePokemonPower, LandingDamageProtection, DisableItem,
        PokemonCanEvolveThisTurn, AppearOnTV, BattlefieldReplacementEffects, PointsModifier, ModifyShuffleOnRetreat,
    }
}
