/*
 * Represents the outcome of handling a message as a status paired with a result message, and can
 * only be built through the static factories because both constructors are private. Status-only
 * results go through GetInstance to the one-argument constructor, which chains to the two-argument
 * one.
 */
using System;

namespace RainierClientSDK
{
    public class HandleMessageResult
    {
        /// <summary>
        /// Each access builds a new object rather than returning a shared one, so compare results
        /// by Status, not by reference.
        /// </summary>
        public static HandleMessageResult Success { get { return GetInstance(HandleMessageResultStatus.Success); } }
        public static HandleMessageResult Requeue { get { return GetInstance(HandleMessageResultStatus.Requeue); } }
        public static HandleMessageResult Failure { get { return GetInstance(HandleMessageResultStatus.Failure); } }
        /// <summary>
        /// The message is stored as given; nothing here checks it, so a null message ends up in
        /// ResultMessage.
        /// </summary>
        public static HandleMessageResult SuccessWithMessage(string resultMessage)
        {
            return new HandleMessageResult(HandleMessageResultStatus.Success, resultMessage);
        }

        public static HandleMessageResult RequeueWithMessage(string resultMessage)
        {
            return new HandleMessageResult(HandleMessageResultStatus.Requeue, resultMessage);
        }

        public static HandleMessageResult FailureWithMessage(string resultMessage)
        {
            return new HandleMessageResult(HandleMessageResultStatus.Failure, resultMessage);
        }

        public static HandleMessageResult GetInstance(HandleMessageResultStatus status)
        {
            return new HandleMessageResult(status);
        }

        public static HandleMessageResult GetInstance(HandleMessageResultStatus status, string resultMessage)
        {
            return new HandleMessageResult(status, resultMessage);
        }

        /// <summary>
        /// Defaults the message to an empty string, so status-only results have an empty
        /// ResultMessage.
        /// </summary>
        private HandleMessageResult(HandleMessageResultStatus status) : this(status, String.Empty)
        {

        }

        private HandleMessageResult(HandleMessageResultStatus status, string resultMessage)
        {
            this.Status = status;
            this.ResultMessage = resultMessage;
        }

        /// <summary>
        /// Both properties are get-only and set once in the constructor, so a result cannot change
        /// after it is created.
        /// </summary>
        public HandleMessageResultStatus Status { get; }
        public string ResultMessage { get; }
    }
}
