// Stand-in for the card game's rules engine (MatchLogic): the choices asked of a player and the messages that carry them.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MatchLogic
{
    public class PlayerSelection
    {
        public string operationID;
        public string selectionID = Guid.NewGuid().ToString();
        public string originActionRefID;
        public string originCardEntityID;
        public bool KeepOpenThroughFlaggedInterrupts;
        public VariableSelection variableSelection;

        public PlayerSelection CopySelection()
        {
            return JsonConvert.DeserializeObject<PlayerSelection>(JsonConvert.SerializeObject(this, DeserializeResolver.settings), DeserializeResolver.settings);
        }

        public bool ForPlayer1() => variableSelection?.variableSelectionSettings?.selectionPlayer == 1;

        public bool ValidateSelection() => variableSelection != null && variableSelection.IsValid();

        public void HandleTimeOutAutoSelection() => variableSelection.AutoSelect();

        // Previews a selection in progress: one modification naming what is selected so far.
        public void MatchInputUpdateSimulation(MatchOperation operation, StateInformation state, ref List<ActionModification> modifications)
        {
            var selected = variableSelection?.Selected() ?? new List<string>();
            var entities = selected.Select(operation.workingBoard.GetEntityByID).Where(entity => entity != null);
            modifications.Add(new ActionModification(operation, "Selecting: " + string.Join(", ", selected), entities));
        }

        public string Print()
        {
            return $"PlayerSelection {selectionID} of operation {operationID} for player {(ForPlayer1() ? 1 : 2)}: "
                + $"{variableSelection?.variableSelectionSettings?.selectionMethod} selected [{string.Join(", ", variableSelection?.Selected() ?? new List<string>())}]";
        }

        // An answer is accepted when it answers this selection, is complete and picks only offered choices.
        internal bool Accepts(PlayerSelection answer)
        {
            return answer != null && answer.selectionID == selectionID && answer.ValidateSelection()
                && answer.variableSelection.Selected().All(variableSelection.Choices().Contains);
        }
    }

    public class VariableSelectionSettings
    {
        public string selectionID = Guid.NewGuid().ToString();
        public string selectionMethod;
        // 1 or 2: the player who chooses.
        public int selectionPlayer;
    }

    public abstract class VariableSelection
    {
        public List<Tuple<string, string>> locParams = new List<Tuple<string, string>>();
        public VariableSelectionSettings variableSelectionSettings = new VariableSelectionSettings();

        public virtual void AISelection(MatchBoard board) => AutoSelect();

        internal abstract bool IsValid();

        internal abstract void AutoSelect();

        internal abstract List<string> Selected();

        internal abstract List<string> Choices();
    }

    // Pick one card (by entity id) in each group.
    public class EntitySelection : VariableSelection
    {
        public List<EntitySelectionGroup> selectionGroups = new List<EntitySelectionGroup>();

        // The bot picks the card with the most HP.
        public override void AISelection(MatchBoard board)
        {
            foreach (var group in selectionGroups.Where(group => group.validOptions.Count > 0))
            {
                var best = group.validOptions.OrderByDescending(option => (board?.GetEntityByID(option.cardAddress) as CardEntity)?.GetTotalHP(null) ?? 0).First();
                group.selectedOptions = new List<string> { best.cardAddress };
            }
        }

        internal override bool IsValid()
        {
            return selectionGroups.Count > 0 && selectionGroups.All(group => group.selectedOptions.Count == 1
                && group.validOptions.Exists(option => option.cardAddress == group.selectedOptions[0]));
        }

        internal override void AutoSelect()
        {
            foreach (var group in selectionGroups.Where(group => group.validOptions.Count > 0))
            {
                group.selectedOptions = new List<string> { group.validOptions[0].cardAddress };
            }
        }

        internal override List<string> Selected() => selectionGroups.SelectMany(group => group.selectedOptions).ToList();

        internal override List<string> Choices() => selectionGroups.SelectMany(group => group.validOptions.Select(option => option.cardAddress)).ToList();
    }

    public class EntitySelectionGroup
    {
        public List<string> selectedOptions = new List<string>();
        public List<EntitySelectionOption> validOptions = new List<EntitySelectionOption>();
    }

    public class EntitySelectionOption
    {
        public string cardAddress;
    }

    // Pick one of the texts.
    public class TextSelection : VariableSelection
    {
        public List<string> texts = new List<string>();
        public int selectedIndex = -1;

        internal override bool IsValid() => selectedIndex >= 0 && selectedIndex < texts.Count;

        internal override void AutoSelect() => selectedIndex = texts.Count > 0 ? 0 : -1;

        internal override List<string> Selected() => new List<string> { selectedIndex.ToString() };

        internal override List<string> Choices() => Enumerable.Range(0, texts.Count).Select(index => index.ToString()).ToList();
    }

    // Pick one of the actions.
    public class ActionSelection : VariableSelection
    {
        public List<ActionOption> options = new List<ActionOption>();
        public SubAction.SubActionType subActionType;
        public bool selfMeetsEnergyReqs;
        public string selectionOriginActionID;
        public string selectedActionGUID;

        internal override bool IsValid() => options != null && options.Exists(option => option.actionGUID == selectedActionGUID);

        internal override void AutoSelect() => selectedActionGUID = options?.FirstOrDefault()?.actionGUID;

        internal override List<string> Selected() => new List<string> { selectedActionGUID };

        internal override List<string> Choices() => (options ?? new List<ActionOption>()).Select(option => option.actionGUID).ToList();
    }

    public class ActionOption
    {
        public string actionGUID;
    }

    // The match clocks as the client reads them; 0 times mean no clock (the stand-in keeps none).
    public class MatchTimerInfo
    {
        public bool p1TimeIsActive;
        public bool p2TimeIsActive;
        public float p1MatchTimeRemaining;
        public float p2MatchTimeRemaining;
        public float p1OperationTimeRemaining;
        public float p2OperationTimeRemaining;
        public long p1MatchEndTime;
        public long p2MatchEndTime;
        public long p1OperationEndTime;
        public long p2OperationEndTime;
    }

    // A selection for the player it is sent to, with the cards it offers that the player may see.
    public class PlayerSelectionInfo : MatchTimerInfo
    {
        public PlayerSelection playerSelection;
        public List<MatchEntity> cardEntities = new List<MatchEntity>();
        public int messageIndex;

        public PlayerSelectionInfo()
        {
        }

        public PlayerSelectionInfo(PlayerSelection playerSelection, MatchOperation operation)
        {
            this.playerSelection = playerSelection;
            var forPlayer1 = playerSelection.ForPlayer1();
            cardEntities = playerSelection.variableSelection.Choices().Select(operation.workingBoard.GetEntityByID)
                .Where(entity => entity != null && !(entity is CardEntity card && MatchBoard.IsHiddenFrom(card.currentPos, forPlayer1))).ToList();
            messageIndex = operation.NextMessageIndex();
        }

        public string Print() => $"PlayerSelectionInfo #{messageIndex}: {playerSelection?.Print()} ({cardEntities.Count} cards)";
    }

    // What a player learns of a selection the opponent is making.
    public class OpponentSelectionInfo : MatchTimerInfo
    {
        public string selectionID;
        public string originActionRefID;
        public string originCardEntityID;
        public bool KeepOpenThroughFlaggedInterrupts;
        public int messageIndex;

        public OpponentSelectionInfo()
        {
        }

        public OpponentSelectionInfo(PlayerSelection playerSelection, MatchOperation operation)
        {
            selectionID = playerSelection.selectionID;
            originActionRefID = playerSelection.originActionRefID;
            originCardEntityID = playerSelection.originCardEntityID;
            KeepOpenThroughFlaggedInterrupts = playerSelection.KeepOpenThroughFlaggedInterrupts;
            messageIndex = operation.NextMessageIndex();
        }

        public string Print() => $"OpponentSelectionInfo #{messageIndex}: selection {selectionID} of action {originActionRefID} by {originCardEntityID}";
    }

    public class CatchUpData : MatchTimerInfo
    {
        public int messageIndex;
        public string operationId;
        public OperationStatus operationStatus;
        public OpponentSelectionInfo opponentSelectionInfo;
        public PlayerSelectionInfo playerSelectionInfo;
    }
}
