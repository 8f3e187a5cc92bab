namespace SharedLogicUtils.source.DataTypes.Inbox
{
    // The "action" payload of an inbox message; metadata is sent back when its reward is claimed.
    public class InboxDataPayloadAction
    {
        public string metadata;
    }
}
