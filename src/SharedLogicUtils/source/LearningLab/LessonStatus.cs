namespace SharedLogicUtils.source.LearningLab
{
    public enum LessonStatus
    {
        InProgress,
    }
}
