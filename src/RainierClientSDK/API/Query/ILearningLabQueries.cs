/*
 * Lesson progress is fetched asynchronously as a map from lesson ID to status, and set
 * synchronously one lesson at a time.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.LearningLab;

namespace RainierClientSDK.source.LearningLab {
    public interface ILearningLabQueries {
        Task<Dictionary<string, LessonStatus>> GetLessonProgressAsync(System.Action<ErrorResponse> onError);
        public void SetLessonProgress(string lessonId, LessonStatus lessonStatus);
    }
}
