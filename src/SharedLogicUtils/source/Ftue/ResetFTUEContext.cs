using SharedLogicUtils.source.Services.Query.Contexts;

namespace SharedLogicUtils.source.Ftue
{
    // Context of the query that resets the player's first-time-user experience.
    public class ResetFTUEContext : RainierContext
    {
        public ResetFTUEContext(string query) : base(query)
        {
        }
    }
}
