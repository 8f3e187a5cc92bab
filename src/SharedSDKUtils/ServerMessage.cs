/*
 * A client and match-server message envelope. The constructor serializes the payload into data
 * with DeserializeResolver.settings and GetValue reads it back with the same settings, while
 * GetJsonBytes and GetServerMessage turn the whole envelope into UTF-8 JSON bytes and back with
 * default settings. The payload therefore travels as a JSON string nested inside the envelope's
 * JSON.
 */
using System;
using System.Text;
using MatchLogic;
using Newtonsoft.Json;

namespace SharedSDKUtils
{
    public enum ResultCode
    {
        Success,
    }

    // A message between the client and the match server. The payload travels as JSON in `data`, written with the
    // match-logic serializer settings so that polymorphic match objects survive the round trip.
    public class ServerMessage
    {
        public MessageType messageType;
        /// <summary>
        /// Each new instance gets a fresh GUID, including one made during deserialization, where
        /// the sent value then replaces it.
        /// </summary>
        public string messageID = Guid.NewGuid().ToString();
        public string matchID;
        public string operationID;
        public string accountID;
        public int messageIndex;
        public string data;

        public ServerMessage()
        {
        }

        public ServerMessage(MessageType messageType, object payload, string accountID, string operationID, string matchID, int messageIndex = 0)
        {
            this.messageType = messageType;
            this.accountID = accountID;
            this.operationID = operationID;
            this.matchID = matchID;
            this.messageIndex = messageIndex;
            // A null payload becomes the JSON text null, which GetValue later reads back as the
            // default of T.
            OverwriteDataWithNewObject(payload);
        }

        // nothing reads the result code, so it is not kept
        public ServerMessage(MessageType messageType, object payload, string accountID, string operationID, string matchID, ResultCode resultCode)
            : this(messageType, payload, accountID, operationID, matchID)
        {
        }

        /// <summary>
        /// Replaces only data; the message id, index and header fields stay as they were.
        /// </summary>
        public void OverwriteDataWithNewObject(object payload)
        {
            data = JsonConvert.SerializeObject(payload, DeserializeResolver.settings);
        }

        /// <summary>
        /// T must be the payload's type or one its JSON can be read into.
        /// </summary>
        public T GetValue<T>()
        {
            return JsonConvert.DeserializeObject<T>(data, DeserializeResolver.settings);
        }

        public string Print()
        {
            return $"MessageType:{messageType}\nMessageID:{messageID}\nMatchID:{matchID}\nOperationID:{operationID}\nAccountID:{accountID}\nMessageIndex:{messageIndex}\nData:{data}";
        }

        /// <summary>
        /// The envelope uses default settings; data is already a string, so the payload settings
        /// are not needed at this level.
        /// </summary>
        public static byte[] GetJsonBytes(ServerMessage message)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        }

        public static ServerMessage GetServerMessage(byte[] bytes)
        {
            // The bytes must be UTF-8 JSON of a ServerMessage; the payload stays a string in data
            // until GetValue is called.
            return JsonConvert.DeserializeObject<ServerMessage>(Encoding.UTF8.GetString(bytes));
        }
    }
}
