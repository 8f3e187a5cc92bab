namespace RainierClientSDK
{
    /// <summary>
    /// Only Requeue leaves the operation unfinished. Success and Failure both mean it completed.
    /// </summary>
    public enum HandleMessageResultStatus
    {
        // Operation completed as expected. Operation may be removed.
        Success,

        // Call the Handle method again the next outdate interval.  Don't use this unless
        // you can guarantee you will eventually get a success or failure.
        Requeue,

        // Operation completed, but we want to alert the platform that something otherwise
        // inconsequential to normal game play happened.
        Failure
    }
}
