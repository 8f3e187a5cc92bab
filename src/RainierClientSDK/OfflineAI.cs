#if (NETCOREAPP || NETSTANDARD)

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MatchLogic;
using MatchLogic.Utils;
using static RainierClientSDK.MatchUserOperations;
using SharedSDKUtils;


namespace RainierClientSDK
{
	/// <summary>
	/// A computer opponent for offline matches. After an operation is applied
	/// to the working board, RunOperation checks whether the bot may act
	/// (first-turn setup, then actions allowed by MatchUserOperations) and,
	/// if it can, sends one; otherwise it ends the turn. Pending selections
	/// are answered on a background thread by AISelection, falling back to
	/// the time-out auto selection when the result is not valid.
	/// </summary>
	public class OfflineAI
	{
		#region Private Properties

		public const string AccountID = "professor";

		private string matchID;
		private string p1ID = "";
		private string p2ID = "";
		private MatchInfo match;
		private MatchLogic.PlayerSelection playerSelection;
		private int[] choices;
		private Random random = new Random();
		private Thread loop;
		private bool runAI;
		private MatchBoard board;
		private StateInformation state;
		private List<CardEntity> hand = new List<CardEntity>();
		private List<CardEntity> pokemon = new List<CardEntity>();
		// Per-turn budget of non-attack operations before the bot must attack
		// or end its turn.
		private readonly int operationMax = 10;
		private MatchLogic.MatchOperation lastOperation;
		private int operationCount;
		private List<string> usedActions = new List<string>();
		private List<string> usedCards = new List<string>();
		private CanPerformRestriction restriction = CanPerformRestriction.CheckLossOrEndTurn;
		private int botPrizes = -1;
		private int opponentPrizes = -1;
		private Random emoteRandomizer = new Random();
		enum EmoteOption
		{
			happy,
			sad,
			approve,
			disapprove,
			frustrated,
			confused
		}

		private readonly List<EmoteOption> positiveEmotes = new List<EmoteOption> { EmoteOption.happy, EmoteOption.approve };
		private readonly List<EmoteOption> negativeEmotes = new List<EmoteOption> { EmoteOption.sad, EmoteOption.disapprove, EmoteOption.frustrated };
		#endregion Private Properties

		#region Accessors

		public MatchLogic.PlayerSelection PlayerSelection
		{
			get
			{
				return playerSelection;
			}
		}

		#endregion Accessors

		internal OfflineAI(SharedSDKUtils.MatchCreated matchCreated, bool useAI)
		{
			board = null;
			state = null;
			matchID = matchCreated.matchId;
			p1ID = matchCreated.players[0].playerId;
			p2ID = matchCreated.players[1].playerId;
			match = MatchService.GetMatchInfo(matchID);
			if (useAI) {
				StartAI();
			}
		}

		private void SendOperation(MatchLogic.PlayerOperation operation)
		{
			OfflineMessageHandler.AddMessage(p2ID, new ServerMessage(MessageType.ClientOperation, operation, ClientHandler.instance.accountID, operation.operationID, matchID));
		}

		internal void ReceiveSelection(MatchLogic.PlayerSelection selection)
		{
			playerSelection = selection;
			if (choices != null)
			{
				if (playerSelection.variableSelection is EntitySelection entitySelection)
				{
					foreach (var selectionGroup in entitySelection.selectionGroups)
					{
						for (int i = 0; i < choices.Length; i++)
						{
							selectionGroup.selectedOptions.Add(selectionGroup.validOptions[choices[i]].cardAddress);
						}
					}
				}
				else if (playerSelection.variableSelection is TextSelection textSelection)
				{
					textSelection.selectedIndex = choices[0];
				}
				OfflineMessageHandler.AddMessage(p2ID, new ServerMessage(MessageType.ClientValidTarget, playerSelection, p2ID, playerSelection.operationID, matchID));
				playerSelection = null;
				choices = null;
			}
		}

		#region Loop

		public void StartAI()
		{
			runAI = true;
			if (loop == null)
			{
				loop = new Thread(new ThreadStart(ReceiveLoop));
				loop.Start();
			}
		}

		public void StopAI()
		{
			loop = null;
			runAI = false;
			playerSelection = null;
			lastOperation = null;
			operationCount = 0;
			botPrizes = -1;
			opponentPrizes = -1;
			restriction = CanPerformRestriction.CheckLossOrEndTurn;
			usedActions.Clear();
			usedCards.Clear();
		}

		private void ReceiveLoop()
		{
			while (runAI)
			{
				if (playerSelection != null)
				{
					Thread.Sleep(1000);
					SelectRandomInput();
				}
				else if (lastOperation != null && match.matchState == MatchInfo.MatchState.Idle)
				{
					string lastOperationID = lastOperation.operationID;
					Thread.Sleep(1000);
					MatchLogic.MatchOperation operation = lastOperation;
					if (operation != null && lastOperationID == operation.operationID && Interlocked.CompareExchange(ref lastOperation, null, operation) == operation)
					{
						RunOperation(operation);
					}
				}
				Thread.Sleep(random.Next(1000, 2000));
			}
		}

		#endregion Loop

		#region Set Up

		internal void ReceiveOperation(MatchLogic.MatchOperation operation)
		{
			if (runAI)
			{
				lastOperation = operation;
			}
		}

		private void RunOperation(MatchLogic.MatchOperation operation)
		{
			board = operation.workingBoard;
			if (board.isGameOver)
			{
				if (board.IsPlayerWinner(true))
				{
					SendEmote(negativeEmotes);
				}
				else if (board.IsPlayerWinner(false))
				{
					SendEmote(positiveEmotes);
				}
				else
				{
					SendEmote(EmoteOption.confused);
				}
				StopAI();
			}
			else
			{
				int p2PrizeCount = board.p2Prize.Where((x) => x != null).Count();
				int p1PrizeCount = board.p1Prize.Where((x) => x != null).Count();

				if (botPrizes > 0 && p2PrizeCount < botPrizes) SendEmote(positiveEmotes);
				else if (opponentPrizes > 0 && p1PrizeCount < opponentPrizes) SendEmote(negativeEmotes);

				botPrizes = p2PrizeCount;
				opponentPrizes = p1PrizeCount;

				StateInformation operationState = new MatchLogic.StateInformation(operation);
				if (board.player2.GetMetaData<int>(MetaDataKey.TurnNumber, -1, true) == 0)
				{
					PrepHandAndTestOperation(operation);
					if (board.p2Active == null)
					{
						if (!PlaceRandomBasic(BoardPos.ActiveW, operationState)) EndTurn();
					}
					else
					{
						if (board.p2Bench.Count < 5)
						{
							if (!PlaceRandomBasic(BoardPos.BenchW, operationState)) EndTurn();
						}
						else EndTurn();
					}
				}
				else if (board.player1.GetMetaData<int>(MetaDataKey.TurnNumber, -1, true) != 0 && board.boardEntity.GetMetaData<int>(MetaDataKey.GamePhase, -1, true) == (int)MatchGamePhase.DrawStep)
				{
					PrepHandAndTestOperation(operation);
					if (board.p2Bench.Count < board.player2.GetBenchLimit(state) && PlaceRandomBasic(BoardPos.BenchW, operationState))
					{
					}
					else if (!OfflineAdapter.aiAutoEndTurn && AttemptOperations(operationState)) { }
					else EndTurn();
				}
				else
				{
					operationCount = 0;
					restriction = CanPerformRestriction.CheckLossOrEndTurn;
					usedActions.Clear();
					usedCards.Clear();
				}
			}
		}

		private bool AttemptOperations(MatchLogic.StateInformation stateInformation)
		{
			if (EvolvePokemon(stateInformation)) return true;
			if (AttachEnergy()) return true;
			if (AttachTool()) return true;
			if (restriction == CanPerformRestriction.CheckLossOrEndTurn) operationCount++;
			if (operationCount < operationMax)
			{
				if (UseStadium()) return true;
				if (PlaceStadium()) return true;
				if (UseItem()) return true;
				if (UseSupporter()) return true;
				if (UseAbility()) return true;

			}
			if (AttackOpponent()) return true;
			if (restriction == CanPerformRestriction.CheckLossOrEndTurn)
			{
				restriction = CanPerformRestriction.CheckLoss;
				return AttemptOperations(stateInformation);
			}
			return false;
		}

		private void PrepHandAndTestOperation(MatchLogic.MatchOperation operation)
		{
			state = new StateInformation(operation);
			hand = new List<CardEntity>(board.p2Hand);
			MatchLogic.MatchUtils.ShuffleList<CardEntity>(hand, new SystemRandomNumberGenerator(new FixedSeedGenerator(random.Next()).GetRandomSeed()), null);
			pokemon = new List<CardEntity>();
			if (board.p2Active != null) pokemon.Add(board.p2Active);
			pokemon.AddRange(board.p2Bench);
			match.testMatchOperation = new MatchLogic.MatchOperation(board.CopyMatchBoard(), true);
		}

		#endregion

		#region Sending Responses

		private void SelectRandomInput()
		{
			if (playerSelection != null)
			{
				MatchLogic.PlayerSelection copiedSelection = playerSelection.CopySelection();
				playerSelection.variableSelection.AISelection(board);
				playerSelection = playerSelection.CopySelection();
				if (!playerSelection.ValidateSelection())
				{
					copiedSelection.HandleTimeOutAutoSelection();
					playerSelection = copiedSelection;
				}
				OfflineMessageHandler.AddMessage(p2ID, new ServerMessage(MessageType.ClientValidTarget, playerSelection, p2ID, playerSelection.operationID, matchID));
				playerSelection = null;
			}
		}

		private bool PlaceRandomBasic(BoardPos toPos, MatchLogic.StateInformation stateInformation)
		{
			foreach (var card in hand)
			{
				if (card.GetCardStage(stateInformation) == CardStage.Basic && CanPlaceCard(card.entityID, toPos, matchID, p2ID, restriction))
				{
					PlaceCardByEntity(card.entityID, toPos);
					return true;
				}
			}
			return false;
		}

		private bool EvolvePokemon(MatchLogic.StateInformation stateInformation)
		{
			foreach (var card in hand)
			{
				CardStage stage = card.GetCardStage(stateInformation);
				if (stage == CardStage.Baby || stage == CardStage.Stage1 || stage == CardStage.Stage2 || stage == CardStage.Ex)
				{
					foreach (var pokemon in pokemon)
					{
						if (CanEvolveCard(card.entityID, pokemon.entityID, matchID, p2ID, restriction))
						{
							EvolveCardByEntity(card.entityID, pokemon.entityID);
							return true;
						}
					}
				}
			}
			return false;
		}

		private bool AttachEnergy()
		{
			List<CardEntity> energy = new List<CardEntity>();
			foreach (var card in hand)
			{
				CardFormat format = card.GetCardFormat(board);
				if (format == CardFormat.Special || format == CardFormat.Single)
				{
					energy.Add(card);
				}
			}
			if (energy.Count > 0)
			{
				foreach (var pokemon in pokemon)
				{
					string totalEnergy = pokemon.GetTotalEnergy(state);
					foreach (var action in pokemon.GetAllActions())
					{
						if (action.actionType == ActionType.AttackAction)
						{
							if (action is CardAction cardAction)
							{
								var match = new List<string>();
								MatchLogic.MatchUtils.EnergyValueContained(totalEnergy, pokemon.GetEnergyCost(state, cardAction), match);
								if (match.Count > 0)
								{
									foreach (var card in energy)
									{
										if (ShouldAttachEnergyCard(card.entityID, pokemon.entityID, cardAction.actionGuid, match.Count, matchID, p2ID, CanPerformRestriction.None))
										{
											AttachCardByEntity(card.entityID, pokemon.entityID);
											return true;
										}
									}
								}
							}
						}
					}
				}
			}
			return false;
		}

		private bool AttachTool()
		{
			foreach (var card in hand)
			{
				if (card.GetCardFormat(board) == CardFormat.Tool)
				{
					foreach (var pokemon in pokemon)
					{
						if (CanAttachCard(card.entityID, pokemon.entityID, matchID, p2ID, restriction))
						{
							AttachCardByEntity(card.entityID, pokemon.entityID);
							return true;
						}
					}
				}
			}
			return false;
		}

		private bool UseAbility()
		{
			foreach (var pokemon in pokemon)
			{
				foreach (var action in pokemon.GetUseActions(state))
				{
					if (action.actionType == ActionType.AbilityAction && !usedActions.Contains(action.actionGuid) && CanUseCard(pokemon.entityID, action.actionGuid, matchID, p2ID, 2, restriction))
					{
						UseCardByEntity(pokemon.entityID, action.actionGuid);
						usedActions.Add(action.actionGuid);
						return true;
					}
				}
			}
			return false;
		}

		private bool UseStadium()
		{
			if (board.stadium != null)
			{
				var actions = board.stadium.GetUseActions(state);
				if (actions.Count == 0) return false;
				string action = actions[0].actionGuid;
				if (!usedActions.Contains(action) && CanUseCard(board.stadium.entityID, action, matchID, p2ID, 2, restriction))
				{
					UseCardByEntity(board.stadium.entityID, action);
					usedActions.Add(action);
					return true;
				}
			}
			return false;
		}

		private bool PlaceStadium()
		{
			if (board.stadium == null || board.stadium.isPlayer1)
			{
				foreach (var card in hand)
				{
					if (card.GetCardFormat(board) == CardFormat.Stadium && CanPlaceCard(card.entityID, BoardPos.Stadium, matchID, p2ID, restriction))
					{
						PlaceCardByEntity(card.entityID, BoardPos.Stadium);
						return true;
					}
				}
			}
			return false;
		}

		private bool UseItem()
		{
			foreach (var card in hand)
			{
				if (card.GetCardFormat(board) == CardFormat.Item && !usedCards.Contains(card.cardSourceID))
				{
					var actions = card.GetUseActions(state);
					if (actions.Count == 0) continue;
					string action = actions[0].actionGuid;
					if (CanUseCard(card.entityID, action, matchID, p2ID, 2, restriction))
					{
						UseCardByEntity(card.entityID, action);
						usedCards.Add(card.cardSourceID);
						return true;
					}
				}
			}
			return false;
		}

		private bool UseSupporter()
		{
			foreach (var card in hand)
			{
				if (card.GetCardFormat(board) == CardFormat.Supporter)
				{
					var actions = card.GetUseActions(state);
					if (actions.Count == 0) continue;
					string action = actions[0].actionGuid;
					if (CanUseCard(card.entityID, action, matchID, p2ID, 2, restriction))
					{
						UseCardByEntity(card.entityID, action);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Uses the first attack the bot can perform, scanning active before
		/// bench and trying each card's usable actions in reverse order.
		/// </summary>
		private bool AttackOpponent()
		{
			foreach (var pokemon in pokemon)
			{
				var actions = pokemon.GetUseActions(state);
				if (actions.Count == 0) return false;
				actions.Reverse();
				foreach (var action in actions)
				{
					if (action.actionType == ActionType.AttackAction && CanUseCard(pokemon.entityID, action.actionGuid, matchID, p2ID, 2, CanPerformRestriction.CheckLoss))
					{
						AttackByEntity(pokemon.entityID, action.actionGuid);
						return true;
					}
				}
			}
			return false;
		}

		#endregion

		#region Offline Operation Methods

		private void SendEmote(EmoteOption emote)
		{
			string operationID = Guid.NewGuid().ToString();
			OfflineAdapter.SendMessage(new ServerMessage(MessageType.ClientEmote, emote.ToString(), p2ID, operationID, match.matchID));
		}

		private void SendEmote(List<EmoteOption> options)
		{
			if (options == null || options.Count == 0) return;
			int index = emoteRandomizer.Next(0, options.Count + 1);
			if (index == options.Count) return;
			SendEmote(options[index]);
		}

		private void PlaceCardByEntity(string entityID, MatchLogic.BoardPos toPos)
		{
			SendOperation(MatchUserOperations.CreatePlaceCardOperation(entityID, toPos, match, p2ID));
		}

		private void UseCardByEntity(string entityID, string actionGuid)
		{
			SendOperation(MatchUserOperations.CreateUseCardOperation(entityID, actionGuid, match, p2ID));
		}

		private void AttackByEntity(string entityID, string actionGUID)
		{
			SendOperation(MatchUserOperations.CreateUseCardOperation(entityID, actionGUID, match, p2ID, 2));
		}

		private void AttachCardByEntity(string attachmentEntityID, string targetEntityID)
		{
			SendOperation(MatchUserOperations.CreateAttachCardOperation(attachmentEntityID, targetEntityID, match, p2ID));
		}

		private void EvolveCardByEntity(string newEntityID, string oldEntityID)
		{
			SendOperation(MatchUserOperations.CreateEvolveCardOperation(newEntityID, oldEntityID, match, p2ID));
		}

		public void EndTurn()
		{
			SendOperation(MatchUserOperations.CreateEndTurnOperation(match, p2ID, 2));
		}

		public void Retreat()
		{
			SendOperation(MatchUserOperations.CreateRetreatOperation(match, p2ID, 2));
		}

		public void Concede()
		{
			SendOperation(MatchUserOperations.CreateConcedeOperation(match, p2ID, true));
		}

		#endregion

		#region AI Search Methods

		public void PlaceCardBySearch(MatchLogic.BoardPos fromPos, string cardID, MatchLogic.BoardPos toPos, int pos = 0)
		{
			int positionCounter = -1;
			foreach (var entity in OfflineMessageHandler.gameState.CurrentOperation.workingBoard.GetEntitiesByPos(fromPos))
			{
				if (entity is CardEntity card)
				{
					if (card.cardSourceID.Equals(cardID, StringComparison.OrdinalIgnoreCase)|| card.cardName.Equals(cardID, StringComparison.OrdinalIgnoreCase))
					{
						positionCounter++; 
						if (positionCounter == pos)
						{
							PlaceCardByEntity(card.entityID, toPos);
							return;
						}
					}
				}
			}
			LogSearchMiss($"{nameof(PlaceCardBySearch)} could not find '{cardID}' at {fromPos}. No operation was sent.");
		}

		public void PlaceActive(string cardID, int pos = 0)
		{
			PlaceCardBySearch(MatchLogic.BoardPos.Hand, cardID, MatchLogic.BoardPos.ActiveW, pos);
		}

		public void PlaceBench(string cardID, int pos = 0)
		{
			PlaceCardBySearch(MatchLogic.BoardPos.Hand, cardID, MatchLogic.BoardPos.BenchW, pos);
		}

		public void PlaceStadium(string cardID, int pos = 0)
		{
			PlaceCardBySearch(MatchLogic.BoardPos.Hand, cardID, MatchLogic.BoardPos.Stadium, pos);
		}

		public void UseCardBySearch(MatchLogic.BoardPos cardPos, string cardID, string actionName = null, int pos = 0)
		{
			int positionCounter = -1;
			MatchLogic.CardEntity entityFound = null;
			foreach (var entity in OfflineMessageHandler.gameState.CurrentOperation.workingBoard.GetEntitiesByPos(cardPos))
			{
				if (entity is CardEntity card)
				{
					if (card.cardSourceID.Equals(cardID, StringComparison.OrdinalIgnoreCase)|| card.cardName.Equals(cardID, StringComparison.OrdinalIgnoreCase))
					{
						positionCounter++;
						if (positionCounter == pos)
						{
							entityFound = card;
							break;
						}
					}
				}
			}
			if (entityFound != null)
			{
				if (string.IsNullOrEmpty(actionName) && entityFound.GetAllActions().Count > 0)
				{
					UseCardByEntity(entityFound.entityID, entityFound.GetAllActions()[0].actionGuid);
					return;
				}
				else foreach (var action in entityFound.GetAllActions())
				{
					if (action.actionName.Equals(actionName, StringComparison.OrdinalIgnoreCase))
					{
						UseCardByEntity(entityFound.entityID, action.actionGuid);
						return;
					}
				}
			}
			LogSearchMiss("UseCardBySearch could not find '" + cardID + "'" + (actionName == null ? "" : " with action '" + actionName + "'") + $" at {cardPos}. No operation was sent.");
		}

		private static void LogSearchMiss(string message)
		{
			MatchLogic.RainierServiceLogger.Log("OfflineAI: " + message, MatchLogic.RainierServiceLogger.LogLevel.Error);
			MatchLogic.RainierServiceLogger.Flush();
		}

		public void ActiveAttack(string attackName)
		{
			var opponentActive = OfflineMessageHandler.gameState?.CurrentOperation?.workingBoard?.p2Active;
			if (opponentActive != null)
			{
				foreach (var action in opponentActive.GetAllActions())
				{
					if (action.actionName.Equals(attackName, StringComparison.OrdinalIgnoreCase))
					{
						AttackByEntity(opponentActive.entityID, action.actionGuid);
						return;
					}
				}
			}
			MatchLogic.RainierServiceLogger.Log($"OfflineAI.ActiveAttack('{attackName}') found no such action on the bot's Active Pokemon '{opponentActive?.cardName}' ({opponentActive?.cardSourceID}). Available: [{string.Join(", ", opponentActive?.GetAllActions()?.Select(x => x.actionName) ?? Enumerable.Empty<string>())}]. No operation was sent.", MatchLogic.RainierServiceLogger.LogLevel.Error);
			MatchLogic.RainierServiceLogger.Flush();
		}


		public void ActiveAttack(int attackNumber)
		{
			CardEntity opponentActive = match.boardState.p2Active;
			AttackByEntity(opponentActive.entityID, opponentActive.GetAllActions()[attackNumber].actionGuid);
		}

		public void AttachCardBySearch(string attachmentID, MatchLogic.BoardPos targetPos, string targetID, int pos = 0)
		{
			int positionCounter = -1;
			var hand = OfflineMessageHandler.gameState.CurrentOperation.workingBoard.p2Hand;
			var pokemonInPlay = OfflineMessageHandler.gameState.CurrentOperation.workingBoard.GetEntitiesByPos(targetPos);
			foreach (var attachment in hand)
			{
				if (attachment.cardSourceID.Equals(attachmentID, StringComparison.OrdinalIgnoreCase)|| attachment.cardName.Equals(attachmentID, StringComparison.OrdinalIgnoreCase))
				{
					foreach (var target in pokemonInPlay)
					{
						if (target is CardEntity card)
						{
							if (card.cardSourceID.Equals(targetID, StringComparison.OrdinalIgnoreCase) || card.cardName.Equals(targetID, StringComparison.OrdinalIgnoreCase))
							{
								positionCounter++;
								if (positionCounter == pos)
								{
									AttachCardByEntity(attachment.entityID, card.entityID);
									return;
								}
							}
						}
					}
				}
			}
			LogSearchMiss($"{nameof(AttachCardBySearch)} could not find '{attachmentID}' in hand and/or '{targetID}' at {targetPos}. No operation was sent.");
		}

		public void EvolveCardBySearch(string newPokemonID, string oldPokemonID, int pos = 0)
		{
			int positionCounter = -1;
			var hand = OfflineMessageHandler.gameState.CurrentOperation.workingBoard.p2Hand;
			var pokemonInPlay = new List<CardEntity>() { OfflineMessageHandler.gameState.CurrentOperation.workingBoard.p2Active };
			pokemonInPlay.AddRange(OfflineMessageHandler.gameState.CurrentOperation.workingBoard.p2Bench);
			foreach (var newPokemon in hand)
			{
				if (newPokemon.cardSourceID.Equals(newPokemonID, StringComparison.OrdinalIgnoreCase) || newPokemon.cardName.Equals(newPokemonID, StringComparison.OrdinalIgnoreCase))
				{
					foreach (var oldPokemon in pokemonInPlay)
					{
						if (oldPokemon.cardSourceID.Equals(oldPokemonID, StringComparison.OrdinalIgnoreCase) || oldPokemon.cardName.Equals(oldPokemonID, StringComparison.OrdinalIgnoreCase))
						{
							positionCounter++;
							if (positionCounter == pos)
							{
								EvolveCardByEntity(newPokemon.entityID, oldPokemon.entityID);
								return;
							}
						}
					}
				}
			}
			LogSearchMiss("EvolveCardBySearch could not find '" + newPokemonID + "' in hand and/or '" + oldPokemonID + "' in play. No operation was sent.");
		}

		#endregion


	}
}
#endif
