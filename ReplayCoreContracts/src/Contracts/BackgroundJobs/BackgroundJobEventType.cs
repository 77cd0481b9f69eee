namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// The moments of a job's life that can raise an event.
    /// </summary>
    public enum BackgroundJobEventType
    {
        Started = 0,
        Ended = 1,
        Failed = 2,
        Canceled = 3,
        Queued = 5,
        // A job waiting behind another raises the queued event (the reporting components know five events).
        Blocked = Queued,

        Begin = Started,
        Start = Started,
        JobStarted = Started,
        End = Ended,
        Finished = Ended,
        Completed = Ended,
        Succeeded = Ended,
        JobFinished = Ended,
        Fail = Failed,
        Error = Failed,
        JobFailed = Failed,
        Cancel = Canceled,
        Cancelled = Canceled,
        JobCanceled = Canceled
    }
}
