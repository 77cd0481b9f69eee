namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// Asks to read the volume images of a repository, as a part of a check of it.
    /// </summary>
    [DataContract]
    public class RepositoryVolumesReadCheckJobRequest : ChildBackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public ReadCheckTargets Targets { get; set; }

        [DataMember]
        public ReadCheckMode ReadCheckMode { get; set; }

        /// <summary>
        /// Gets or sets whether blocks whose records are missing are written as zeroes.
        /// </summary>
        [DataMember]
        public bool NullifyAbsentRecords { get; set; }
    }
}
