/*
 * Progress states of a learning lab lesson, as LearningLabContext carries them.
 */
namespace SharedLogicUtils.source.LearningLab
{
    public enum LessonStatus
    {
        NotStarted,
        InProgress,
        Completed,
    }
}
