/*
 * A player info query returns the locale; the FTUE version answer is built through its
 * constructor, which sets both the version string and the checkpoint.
 */
namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class PlayerInfoQueryResponse : RainierResponse
    {
        public string locale;
    }

    public class FTUEVersionResponse : RainierResponse
    {
        public string ftueVersion;
        public int ftueCheckpoint;

        public FTUEVersionResponse(string ftueVersion, int ftueCheckpoint)
        {
            this.ftueVersion = ftueVersion;
            this.ftueCheckpoint = ftueCheckpoint;
        }
    }
}
