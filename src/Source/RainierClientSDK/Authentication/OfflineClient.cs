/*
 * Stands in for a network client. Outgoing messages passed to Send are handed straight to
 * OfflineMessageHandler. Replies posted with AddMessage wait in a concurrent queue that a
 * background thread drains every 100 ms and routes to the public callbacks by message type. Login
 * stores the account and callback, starts the loop and reports the connection at once. Disconnect
 * stops the loop, empties caches and stops the handler. Reconnect restarts the loop only after a
 * Disconnect.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using ClientNetworking;
using ClientNetworking.Models;
using ClientNetworking.Models.GameServer;
using ClientNetworking.Models.Matchmaking;
using MatchLogic;
using SharedLogicUtils.source.Logging;
using SharedSDKUtils;

namespace RainierClientSDK
{
	public class OfflineClient
	{
		/// <summary>
		/// These callbacks are raised on the loop thread, not the caller's. Every IClient argument
		/// passed to them is null.
		/// </summary>
		public Action<IClient, PlayerMessage> OnPlayerMessage;
		public Action<IClient, JoinGame> OnJoinGame;
		public Action<ErrorResponse> OnCancelMatchmake;
		public Action<OfflineClient, ServerMessage, ErrorResponse> OnError;

		private Action<IClient, string> connectionCallback;
		private string                  accountID;
		/// <summary>
		/// When set, the loop exits and Send refuses to forward messages.
		/// </summary>
		private volatile bool           disconnect;
		private bool                    connected;
		/// <summary>
		/// Identifies the running loop thread. Setting it to null makes the running loop exit, and
		/// a new thread is started only while it is null.
		/// </summary>
		private volatile Thread         loop;
		private readonly ILogger        _logger;

		private static OfflineClient instance;
		/// <summary>
		/// The first read creates a client with no logger. Because the constructor also assigns
		/// Instance, the most recently constructed client becomes the shared one.
		/// </summary>
		public static OfflineClient Instance
		{
			get { return instance ?? (instance = new OfflineClient()); }
			private set => instance = value;
		}

		private ConcurrentQueue<ServerMessage> receivedMessages = new ConcurrentQueue<ServerMessage>();
		internal OfflineClient(ILogger logger = null)
		{
			_logger = logger;

			Instance = this;
		}

		internal void Login(string accountID, Action<IClient, string> connectionCallback)
		{
			this.accountID            = accountID;
			this.connectionCallback   = connectionCallback;

			ConnectToServer();
		}

		/// <summary>
		/// Reports the connection synchronously with a null client; no Connected message is needed
		/// in offline mode.
		/// </summary>
		void ConnectToServer()
		{
			disconnect = false;
			_logger?.Log("Connecting to offline server", LogFlag.Info);
			if (loop == null)
			{
				loop = new Thread(UpdateLoop);
				loop.Start();
			}

			connectionCallback?.Invoke(null, accountID);
			connected = true;
		}

		/// <summary>
		/// disconnect and a null loop both stop the running loop. Stopping the handler also clears
		/// the current game.
		/// </summary>
		internal void Disconnect()
		{
			disconnect = true;
			connected  = false;
			while (!receivedMessages.IsEmpty)
				receivedMessages.TryDequeue(out _);
			loop = null;
			CardCache.Clear();
			GameDataCache.Clear();
			OfflineMessageHandler.StopUpdate();
		}

		/// <summary>
		/// Has no effect unless Disconnect was called earlier. Before any Disconnect the flag is
		/// false, so the loop must come from Login.
		/// </summary>
		internal void Reconnect()
		{
			if (disconnect)
			{
				disconnect = false;
				connected = true;
				if (loop == null)
				{
					loop = new Thread(UpdateLoop);
					loop.Start();
				}
			}
		}

		/// <summary>
		/// Null messages are ignored here, so the loop normally never sees one.
		/// </summary>
		internal void AddMessage(ServerMessage message)
		{
			if (message != null)
				receivedMessages.Enqueue(message);
		}
		
		/// <summary>
		/// Gameplay and control messages are re-serialized to JSON bytes and handed to
		/// OnPlayerMessage as a PlayerMessage.
		/// </summary>
		void RouteMessage(ServerMessage serverMessage)
		{
			switch (serverMessage.messageType)
			{
				case MessageType.Ping:
				case MessageType.HeartBeat:
				case MessageType.ProtocolError:
				case MessageType.NotJSON:
				case MessageType.JSONTooBig:
				case MessageType.Pause:
				case MessageType.PauseResponse:
				case MessageType.Reset:
				case MessageType.ResetResponse:
				case MessageType.PlayCard:
				case MessageType.Forfeit:
				case MessageType.EndTurn:
				{
					OnPlayerMessage?.Invoke(null, new PlayerMessage()
					{
						message = ServerMessage.GetJsonBytes(serverMessage)
					});
					break;
				}
				case MessageType.Connected:
				{
					_logger?.Log("Connected to server", LogFlag.Info);
					connectionCallback?.Invoke(null, accountID);
					connected = true;
					break;
				}
				case MessageType.MatchInitialized:
				{
					// The join notification carries no game data; both arguments are null.
					OnJoinGame?.Invoke(null, null);
					break;
				}
				case MessageType.Error:
				{
					// The ErrorResponse is read out of the message payload.
					OnError?.Invoke(this, serverMessage, serverMessage.GetValue<ErrorResponse>());
					break;
				}
				case MessageType.CancelMatchmaking:
				{
					OnCancelMatchmake?.Invoke(serverMessage.GetValue<ErrorResponse>());
					break;
				}
				default:
				{
					_logger?.Log($"unknown type {serverMessage.messageType}", LogFlag.Error);
					break;
				}
			}
		}

		/// <summary>
		/// Routes at most one message per 100 ms pass. A slot taken by a null message is logged and
		/// skipped.
		/// </summary>
		void UpdateLoop()
		{
			while (!disconnect && loop == Thread.CurrentThread)
			{
				if (receivedMessages.IsEmpty == false)
				{
					if (receivedMessages.TryDequeue(out ServerMessage serverMessage))
					{
						if (serverMessage != null)
							RouteMessage(serverMessage);
						else
							_logger?.Log("We somehow got a null serverMessage. Skip it", LogFlag.Error);
					}
				}
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// While disconnected, the message is not queued. OnError receives code 24001 with a
		/// made-up Connected message instead.
		/// </summary>
		void Send(ServerMessage serverMessage)
		{
			if (disconnect)
			{
				var errorResponse = new ErrorResponse(new System.Collections.Generic.List<ServiceError>()
				{
					new ServiceError(24001, "disconnected from server")
				});
				OnError?.Invoke(this, new ServerMessage() {messageType = MessageType.Connected}, errorResponse);
				return;
			}

			OfflineMessageHandler.AddMessage(accountID, serverMessage);
		}

		/// <summary>
		/// The handler answers this request by creating a game and queuing MatchInitialized back to
		/// this client.
		/// </summary>
		internal void SendEnterMatchmaking()
		{
			var message = new ServerMessage(MessageType.MatchMake, "professor",
				accountID, "", "");

			Send(message);
		}

		internal void SendCancelMatchmaking()
		{
		}
		
		internal void SendGameMessage(ServerMessage message)
		{
			Send(message);
		}
	}
}
