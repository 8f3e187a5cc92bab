/*
 * Runs a game server inside the client process. AddMessage queues (player id, message) pairs, and
 * a background thread started by StartUpdate handles them one at a time in arrival order. A
 * MatchMake message builds a new game state and queues a MatchInitialized reply on OfflineClient.
 * Gameplay messages go to OfflineAdapter against the current game state. StartUpdate reconnects
 * the client before the loop begins, and StopUpdate clears the queue, ends the loop and drops the
 * game.
 */
using System.Collections.Generic;
using System.Threading;
using System;
using RainierClientSDK;
using SharedSDKUtils;

namespace RainierClientSDK
{
	public static class OfflineMessageHandler
	{
		/// <summary>
		/// True while at least one queued message is still waiting for the update loop.
		/// </summary>
		public static bool MessagesInQueue => (receivedMessages.Count > 0);

		/// <summary>
		/// Each handled message costs two sleeps of this length, one before it is processed and one
		/// after. With 200 ms, queued messages are handled about 400 ms apart.
		/// </summary>
		internal const int DefaultUpdateLoopSleepMs = 200;
		static int _updateLoopSleepMs = DefaultUpdateLoopSleepMs;

		/// <summary>
		/// Holds null whenever no game is running. CreateGame sets it and StopGame clears it.
		/// </summary>
		public static GameState gameState = null;

		/// <summary>
		/// Feature flags set through SetFeature and passed into the context of every game created
		/// by MatchMake.
		/// </summary>
		private static readonly Dictionary<string, bool> gameFeatures = new Dictionary<string, bool>();

		/// <summary>
		/// A first-in, first-out queue of (player id, message). Every access that changes it locks
		/// on the list itself.
		/// </summary>
		static List<Tuple<string, ServerMessage>> receivedMessages   = new List<Tuple<string, ServerMessage>>();
		static volatile bool                      active             = false;
		/// <summary>
		/// Identifies the loop that is allowed to run. When StartUpdate assigns a new thread here,
		/// any older loop exits on its next check.
		/// </summary>
		static volatile Thread                    updateThread;

		/// <summary>
		/// Producer side of the queue, fed by OfflineClient.Send for the logged-in account.
		/// </summary>
		internal static void AddMessage(string playerId, ServerMessage message)
		{
			lock (receivedMessages)
			{
				receivedMessages.Add(new Tuple<string, ServerMessage>(playerId, message));
			}
		}


		/// <summary>
		/// Stale messages are discarded before the loop starts. updateThread is assigned before
		/// Start, so the new loop sees itself as current while any previous loop stops.
		/// </summary>
		internal static void StartUpdate(int updateLoopSleepMs=DefaultUpdateLoopSleepMs)
		{
			OfflineClient.Instance.Reconnect();
			lock (receivedMessages)
			{
				receivedMessages.Clear();
			}
			active = true;
			_updateLoopSleepMs = updateLoopSleepMs;
			updateThread = new Thread(UpdateLoop);
			updateThread.Start();
		}

		/// <summary>
		/// Clears the queue and the active flag under the same lock the loop holds while handling a
		/// message, so no message is part-way through processing when the game is dropped.
		/// </summary>
		internal static void StopUpdate()
		{
			lock (receivedMessages)
			{
				receivedMessages.Clear();
				active = false;
				StopGame();
			}
		}

		/// <summary>
		/// Resets the game state and adapter settings but leaves the update loop running.
		/// </summary>
		public static void StopGame()
		{
			gameState = null;
			OfflineAdapter.ClearSettings();
		}

		/// <summary>
		/// Handles at most one message per pass. The count is checked again inside the lock because
		/// StopUpdate may empty the list between the outer check and taking the lock. The message
		/// stays at index 0 until its handling returns.
		/// </summary>
		static void UpdateLoop()
		{
			while (active && updateThread == Thread.CurrentThread)
			{
				if (receivedMessages.Count > 0)
				{
					lock (receivedMessages)
					{
						Thread.Sleep(_updateLoopSleepMs);
						if (receivedMessages.Count > 0)
						{
							var message = receivedMessages[0];
							ReceiveNetworkMessage(message.Item1, message.Item2);
							receivedMessages.RemoveAt(0);
						}
					}
				}

				Thread.Sleep(_updateLoopSleepMs);
			}
		}

		internal static void ReceiveNetworkMessage(string playerId, ServerMessage serverMessage)
		{
			switch (serverMessage.messageType)
			{
				case MessageType.MatchMake:
				{
					// Uses the profile's player name and the sending player id for the local side,
					// fixed identifiers for the opponent, and the current feature flags.
					var context = new OfflineAdapter.InitializeGameContext(
														         ProfileService.GetPlayerName(),
														         playerId,
														         "Professor",
														         "professor",
                                                                 gameFeatures);
					CreateGame(context);
					break;
				}
				case MessageType.MatchMakeReplay:
				case MessageType.PlayCard:
				case MessageType.Forfeit:
				case MessageType.EndTurn:
				case MessageType.Snap:
				case MessageType.Emote:
				{
					// Gameplay messages that arrive before matchmaking or after StopGame are
					// dropped without notice.
					if (gameState != null)
					{
						OfflineAdapter.ReceiveOperation(playerId, gameState, serverMessage);
					}

					break;
				}
				// Every other message type is logged and ignored.
				default:
				{
					Console.WriteLine("MessageType - " + serverMessage.messageType.ToString() + " not supported Offline.\n");
					break;
				}
			}
		}

		/// <summary>
		/// The MatchInitialized reply goes into OfflineClient's own queue and is delivered later by
		/// that client's loop thread. The game state is built after the reply is queued.
		/// </summary>
		static void CreateGame(OfflineAdapter.InitializeGameContext context)
		{
			var serverMessage = new ServerMessage(MessageType.MatchInitialized,
				                    "", context.playerId, "", "");
			OfflineClient.Instance.AddMessage(serverMessage);


			Console.WriteLine("MatchMake {" + context.playerId + ":" + context.opponentId + "}\n\n");
			gameState = OfflineAdapter.InitializeGame(context);
		}

		/// <summary>
		/// Adds or overwrites the flag. The flags are read when the next MatchMake builds its game
		/// context.
		/// </summary>
		public static void SetFeature(string key, bool value)
		{
			OfflineMessageHandler.gameFeatures[key] = value;
		}

		/// <summary>
		/// Expects a running game with a current operation, since it dereferences gameState
		/// directly.
		/// </summary>
		public static void DisableTutorial()
		{
			OfflineMessageHandler.gameState.CurrentOperation.workingBoard.SetCoinState(-1);
			OfflineMessageHandler.gameState.CurrentOperation.workingBoard.DisableTutorial();
		}

		/// <summary>
		/// Returns an empty string when there is no game, operation or board.
		/// </summary>
		public static string PrintMatchBoard()
		{
			if (gameState?.CurrentOperation?.workingBoard != null)
			{
				return gameState.CurrentOperation.workingBoard.PrintFTUEBoard();
			}

			return "";
		}

	}

}
