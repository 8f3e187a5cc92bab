namespace SharedLogicUtils.source.Services.Query.Responses
{
    // Base of every query result read back as JSON. error > 0 means the query failed (QueryUtils.CheckHasErrors);
    // message then says why.
    public class RainierResponse
    {
        public int error;
        public string message;
    }
}
