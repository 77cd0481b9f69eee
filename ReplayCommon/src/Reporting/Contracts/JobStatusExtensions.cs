namespace Replay.Reporting.Contracts
{
    public static class JobStatusExtensions
    {
        /// <summary>
        /// Success, Failed and Canceled are final.
        /// </summary>
        public static bool IsCompleted(this JobStatus status)
        {
            return status == JobStatus.Success || status == JobStatus.Failed || status == JobStatus.Canceled;
        }

        /// <summary>
        /// A job has started once it left the waiting statuses.
        /// </summary>
        public static bool HasStarted(this JobStatus status)
        {
            return status == JobStatus.InProgress || status == JobStatus.Running || status == JobStatus.CancellationInProgress ||
                   status.IsCompleted();
        }

        public static bool IsRunningJobStatus(this JobStatus status)
        {
            return status == JobStatus.InProgress || status == JobStatus.Running || status == JobStatus.CancellationInProgress;
        }
    }
}
