namespace Replay.Core.Contracts.FileSearch
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Reporting.Contracts;

    /// <summary>
    /// The state of a search for files.
    /// </summary>
    [DataContract]
    public class FileSearchInfo
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public FileSearchRequest Request { get; set; }

        [DataMember]
        public JobStatus Status { get; set; }

        [DataMember]
        public string Phase { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public uint FilesFound { get; set; }

        [DataMember]
        public uint FilesVisited { get; set; }

        [DataMember]
        public uint DirectoriesVisited { get; set; }

        [DataMember]
        public string CurrentDirectory { get; set; }

        /// <summary>
        /// Gets or sets the creation time of the recovery point being searched.
        /// </summary>
        [DataMember]
        public DateTime? CurrentRecoveryPointTimestamp { get; set; }
    }
}
