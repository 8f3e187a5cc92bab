/*
 * Pairs a learning lab lesson key with a LessonStatus for its query.
 */
using SharedLogicUtils.source.LearningLab;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class LearningLabContext : RainierContext
    {
        public string LessonKey;
        public LessonStatus LessonStatus;

        public LearningLabContext(string query) : base(query)
        {
        }
    }
}
