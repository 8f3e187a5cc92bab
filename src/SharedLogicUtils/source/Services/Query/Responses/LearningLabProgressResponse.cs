/*
 * Returns learning lab progress as a map from a string key to a LessonStatus.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.LearningLab;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class LearningLabProgressResponse : RainierResponse
    {
        public Dictionary<string, LessonStatus> LessonProgress;
    }
}
