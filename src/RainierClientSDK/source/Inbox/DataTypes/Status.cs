namespace RainierClientSDK.source.Inbox.DataTypes
{
    public enum Status
    {
        SUCCESS,
        ERROR,
        UNINITIALIZED
    }
}
