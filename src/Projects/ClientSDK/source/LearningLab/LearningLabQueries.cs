/*
 * Reads and writes lesson progress through IServiceQuery, using LearningLabContext with the
 * "get-lesson-progress" and "set-lesson-progress" names. A read is awaited and always yields a
 * dictionary. A write is started and not awaited, so callers of SetLessonProgress get no result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.LearningLab;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;


namespace RainierClientSDK.source.LearningLab
{
    public class LearningLabQueries : ILearningLabQueries
    {
        // - PRIVATE MEMBERS  ---------------------------------------------------------------------------
        private readonly RainierClientSDK.Query.IServiceQuery _serviceQuery;


        // - CONSTRUCTORS ---------------------------------------------------------------------------
        public LearningLabQueries(RainierClientSDK.Query.IServiceQuery serviceQuery)
        {
            _serviceQuery = serviceQuery;
        }

        // - PUBLIC METHODS ---------------------------------------------------------------------------     
        public async Task<Dictionary<string, LessonStatus>> GetLessonProgressAsync(System.Action<ErrorResponse> onError)
        {
           LearningLabProgressResponse pResult = await _serviceQuery.SelectQueryAsync<RainierContext, LearningLabProgressResponse>(
                new LearningLabContext("get-lesson-progress"),
                onServiceError: (errorResponse) =>
                {
                    onError?.Invoke(errorResponse);
                });

            // When the response carries errors, an empty dictionary is returned instead of a
            // partial one. A missing LessonProgress also becomes empty, so the returned value is
            // never null.
            if(Query.QueryUtils.CheckHasErrors(pResult, onError))
            {
                return new Dictionary<string, LessonStatus>();
            }
            
            return pResult.LessonProgress ?? new Dictionary<string, LessonStatus>();
        }

        /// <summary>
        /// Fire and forget: onServiceError is null and the task is discarded, so the caller gets
        /// neither a result nor a service error. Task.Run only wraps the task that was already
        /// created, and its own task is dropped through the discard.
        /// </summary>
        public void SetLessonProgress(string lessonId, LessonStatus lessonStatus)
        {
            Task pQueryTask = _serviceQuery.SelectQueryAsync<RainierContext, RainierResponse>(
                    new LearningLabContext("set-lesson-progress")
                    {
                        LessonKey = lessonId,
                        LessonStatus = lessonStatus
                    },
                    onServiceError: null
                    );

            _ = Task.Run(() =>
            {
                return pQueryTask;
            });
        }
    }
}
