/*
 * Maps each server MessageType to a new handler, wiring its dependencies from ServiceLocator,
 * static fields and fresh LegacyGameDataCache and LegacyMatchService objects. No handler is reused
 * between calls: each GetMessageHandler call builds a new one. GetInstance also returns a new
 * factory each time, because the constructor is private and nothing is stored. The matchInfo
 * parameter is not read; handlers take match data from the HandleMessageContext given to
 * HandleMessage.
 */
using MatchLogic.Utils;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Player;
using SharedLogicUtils;
using SharedSDKUtils;
using static MatchLogic.RainierServiceLogger;

namespace RainierClientSDK
{
    public class MessageHandlerFactory : IMessageHandlerFactory
    {
        private MessageHandlerFactory()
        {
        }

        public static MessageHandlerFactory GetInstance()
        {
            return new MessageHandlerFactory();
        }

        /// <summary>
        /// Static values such as MatchService._gameID and MatchService.boardStateFile are read at
        /// the moment the handler is built, so handlers see the values current at dispatch time.
        /// </summary>
        public IMessageHandler GetMessageHandler(MessageType serverMessageType, MatchInfo matchInfo)
        {
            switch (serverMessageType)
            {
                case MessageType.SEND_EMOTE:
                    return new SendEmoteMessageHandler();
                case MessageType.MUTE_MY_AVATAR:
                    return new MuteMyAvatarMessageHandler();
                case MessageType.ORDERED_CLIENT_MESSAGE_GROUP:
                    // The group handler gets its own factory, so the messages inside a group go
                    // through this same switch.
                    return new OrderedMessageGroupMessageHandler(GetInstance());
                case MessageType.CARD_CACHE:
                    return new CardCacheMessageHandler(ServiceLocator.Instance.GetService<MatchLogic.ICardCache>());
                case MessageType.UPDATE_CARD_COUNT:
                    return new UpdateCardCountMessageHandler();
                case MessageType.MATCH_OPERATION:
                    return new MatchOperationMessageHandler(new MatchLogic.LegacyGameDataCache(), ServiceLocator.Instance.GetService<MatchLogic.ICardCache>());
                case MessageType.REQUEST_PLAYER_CUSTOMIZATIONS:
                    // ClientHandler.instance?.RainierClient passes null when there is no
                    // ClientHandler instance.
                    return new RequestPlayerCustomizationsMessageHandler(source.Player.Player.PlayerQuery, InventoryService.helper, ClientHandler.instance?.RainierClient, new LegacyMatchService(), ProfileService.GetPlayerName(), MatchService.boardStateFile);
                case MessageType.MATCH_CREATED:
                    return new MatchCreatedMessageHandler(new MatchLogic.LegacyGameDataCache(), ServiceLocator.Instance.GetService<MatchLogic.ICardCache>(), new LegacyMatchService(), ClientHandler.instance?.RainierClient);
                case MessageType.MATCH_REQUEST_READY_UP:
                    return new MatchRequestReadyMessageHandler(new LegacyMatchService(), new MatchLogic.LegacyGameDataCache(), ServiceLocator.Instance.GetService<MatchLogic.ICardCache>(), MatchService._gameID);
                case MessageType.GAME_DATA_CACHE:
                    return new GameDataMessageHandler(new MatchLogic.LegacyGameDataCache());
                case MessageType.MATCH_INPUT:
                    return new MatchInputMessageHandler(new MatchLogic.LegacyGameDataCache(), ServiceLocator.Instance.GetService<MatchLogic.ICardCache>(), new LegacyMatchService(), MatchLogic.RainierServiceLogger.Logger, new CardInfoRetriever(), new CardInfoUpdater());
                // Unmapped types get a handler that reports success with a message, so they are
                // neither requeued nor failed.
                default:
                    return new NullMessageHandler();
            }
        }
    }
}
