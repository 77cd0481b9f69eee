namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// What a job tells the service after a failed try: go on retrying, retry now, or stop.
    /// </summary>
    public enum JobRetrySignal
    {
        Continue = 0,
        Now = 1,
        CriticalFailure = 2
    }
}
