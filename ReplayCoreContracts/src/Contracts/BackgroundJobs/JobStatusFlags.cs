/*
 * Defines job statuses as powers of two so they combine and test as a bit mask, plus named groups
 * of them.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// One flag per job status group; the three final statuses are 64, 128 and 256.
    /// </summary>
    [Flags]
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public enum JobStatusFlags
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        NotStarted = 1,

        [EnumMember]
        Queued = 2,

        [EnumMember]
        InProgress = 4,

        [EnumMember]
        Running = 8,

        [EnumMember]
        Blocked = 16,

        [EnumMember]
        CancellationInProgress = 32,

        [EnumMember]
        Succeeded = 64,

        [EnumMember]
        Failed = 128,

        [EnumMember]
        Cancelled = 256,

        /// <summary>
        /// Joins the six pending bits 1, 2, 4, 8, 16 and 32, giving 63.
        /// </summary>
        [EnumMember]
        AllReady = NotStarted | Queued | InProgress | Running | Blocked | CancellationInProgress,

        /// <summary>
        /// Joins 64, 128 and 256, giving 448; All is then 63 | 448 = 511.
        /// </summary>
        [EnumMember]
        Completed = Succeeded | Failed | Cancelled,

        [EnumMember]
        All = AllReady | Completed,

        /// <summary>
        /// These aliases share their targets' values, so Faulted equals Failed and Canceled equals
        /// Cancelled.
        /// </summary>
        Success = Succeeded,
        Successful = Succeeded,
        Canceled = Cancelled,
        Faulted = Failed,
        COMPLETED = Completed
    }
}
