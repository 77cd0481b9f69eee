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
        /// The job has done its work and runs the callbacks registered for its completion.
        /// </summary>
        [EnumMember]
        ExecutingCompletionCallbacks = 12,

        /// The job finished, but what it checked was found faulty (a check job's "passed with a finding").
        /// </summary>
        [EnumMember]
        Warning = 17,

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
        Error = Failed,
        Succeed = Success,
        Successful = Success,
        Succesful = Success,
        Succeded = Success,
        Cancelling = CancellationInProgress,
        UserCanceled = Canceled,
        RequestedToStart = Queued,
        None = NotStarted,
        Undefined = NotStarted,
        JobRunning = Running,

        /// <summary>
        /// The job runs but waits for its next piece of work (e.g. an import waiting for a segment from tape).
        /// </summary>
        Idle = Waiting,

        /// <summary>
        /// A cancel was asked and the job is winding down.
        /// </summary>
        Canceling = CancellationInProgress,

        /// <summary>
        /// A pause was asked; the job stops before its next piece of work.
        /// </summary>
        [EnumMember]
        Pausing = 13,

        /// <summary>
        /// The job stopped because what it worked on went away (e.g. its mounted volume).
        /// </summary>
        [EnumMember]
        Interrupted = 14,

        /// <summary>
        /// The job ended, but some of its parts failed.
        /// </summary>
        [EnumMember]
        CompletedWithErrors = 15,

        /// <summary>
        /// The work is planned and about to start.
        /// </summary>
        [EnumMember]
        ToDo = 16,
        Transferring = Running,
        Verifying = Running,
        WaitingForUserIntervention = Blocked,
        WaitingForChildJobs = Pending,
        Unknown = NotStarted,
        FinishedFailed = Failed,
        CancellationRequested = CancellationInProgress,
        Done = Success,
        WaitingForUser = Blocked
    }
}
