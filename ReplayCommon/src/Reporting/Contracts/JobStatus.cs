using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts
{
    /// <summary>
    /// The status of a background job. Several names are kept as aliases of one value, because
    /// callers name the same status in more than one way.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public enum JobStatus
    {
        [EnumMember]
        NotStarted = 0,

        [EnumMember]
        Queued = 1,

        [EnumMember]
        Pending = 2,

        [EnumMember]
        Preparing = 3,

        [EnumMember]
        RetryingBeforeInProgress = 4,

        [EnumMember]
        InProgress = 5,

        [EnumMember]
        Running = 6,

        [EnumMember]
        Blocked = 7,

        [EnumMember]
        CancellationInProgress = 8,

        [EnumMember]
        Success = 9,

        [EnumMember]
        Failed = 10,

        [EnumMember]
        Canceled = 11,

        /// <summary>
        /// The job finished, but what it checked was found faulty (a check job's "passed with a finding").
        /// </summary>
        [EnumMember]
        Warning = 12,

        Succeeded = Success,
        Completed = Success,
        Finished = Success,
        Cancelled = Canceled,
        Waiting = Queued,
        Paused = Blocked,
        Scheduled = Queued,
        Started = InProgress,
        Executing = InProgress,
        Failure = Failed,
        Succeed = Success,
        Successful = Success,
        Succesful = Success,
        Cancelling = CancellationInProgress,
        UserCanceled = Canceled,
        RequestedToStart = Queued,
        None = NotStarted,
        Undefined = NotStarted,
        FinishedFailed = Failed,
        CancellationRequested = CancellationInProgress
    }
}
