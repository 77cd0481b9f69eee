/*
 * Serializable snapshot of one job: identity, parent link, type and kind, status, progress
 * counters, timing, failure, the request it was built from and its children's snapshots. Because
 * children nest inside the parent, a whole job tree travels as one object.
 * ToBackgroundJobInfoLight copies out the six fields a job list needs.
 */
using System;
using System.Runtime.Serialization;
using Replay.Reporting.Contracts;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// A snapshot of a job's state.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class BackgroundJobInfo
    {
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Null when the job has no parent.
        /// </summary>
        [DataMember]
        public Guid? ParentJobId { get; set; }

        [DataMember]
        public BackgroundJobType JobType { get; set; }

        [DataMember]
        public BackgroundJobKind JobKind { get; set; }

        [DataMember]
        public JobStatus Status { get; set; }

        [DataMember]
        public string Summary { get; set; }

        [DataMember]
        public string Phase { get; set; }

        [DataMember]
        public double Rate { get; set; }

        [DataMember]
        public ulong Progress { get; set; }

        [DataMember]
        public ulong TotalWork { get; set; }

        [DataMember]
        public string WorkUnit { get; set; }

        [DataMember]
        public bool IsCancelable { get; set; }

        [DataMember]
        public WCFClientBase.ServerError FailureReason { get; set; }

        [DataMember]
        public TimeSpan EstimatedTimeRemaining { get; set; }

        [DataMember]
        public TimeSpan ElapsedTime { get; set; }

        [DataMember]
        public DateTime CreationTime { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        /// <summary>
        /// A plain Guid, unlike ParentJobId, so Guid.Empty is the only way to say no blocker.
        /// </summary>
        [DataMember]
        public Guid BlockerJobId { get; set; }

        /// <summary>
        /// Declared as the abstract base, so the serializer must know each concrete request type as
        /// a known type to send it.
        /// </summary>
        [DataMember]
        public BackgroundJobRequest Request { get; set; }

        /// <summary>
        /// Nothing here creates this list, so it is null unless set.
        /// </summary>
        [DataMember]
        public BackgroundJobInfoCollection ChildJobsInfo { get; set; }

        /// <summary>
        /// The name of the job's class (a remote Core's parent job tells its child jobs apart by it).
        /// </summary>
        [DataMember]
        public string JobClassName { get; set; }

        /// <summary>
        /// The bytes a replication job has sent so far.
        /// </summary>
        [DataMember]
        public ulong TransmittedData { get; set; }

        /// <summary>
        /// Copies Id, Summary, Status and the three timestamps; progress, request and children are
        /// left out, so the light copy cannot be turned back into a full one.
        /// </summary>
        public BackgroundJobInfoLight ToBackgroundJobInfoLight()
        {
            return new BackgroundJobInfoLight
                   {
                       Id = Id,
                       Summary = Summary,
                       Status = Status,
                       CreationTime = CreationTime,
                       StartTime = StartTime,
                       EndTime = EndTime
                   };
        }
    }
}
