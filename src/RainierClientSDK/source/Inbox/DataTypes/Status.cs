namespace RainierClientSDK.source.Inbox.DataTypes
{
    public enum Status
    {
        // a service's answer (the default); errors come in InboxResponse.errorResponse
        SUCCESS,
        // the facade's answer when no IInboxService was set up
        UNINITIALIZED
    }
}
