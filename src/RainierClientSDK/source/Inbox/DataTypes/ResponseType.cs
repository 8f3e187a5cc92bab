namespace RainierClientSDK.source.Inbox.DataTypes
{
    // The inbox operation an InboxResponse answers.
    public enum ResponseType
    {
        GET_LATEST_MESSAGES,
        GET_MESSAGE,
        MARK_RECEIVED,
        MARK_SEEN
    }
}
