namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// What the recovery points of an agent amount to.
    /// </summary>
    [DataContract]
    public class AgentRecoveryPointsInfo : IAgentRecoveryPointsInfo
    {
        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public string AgentDisplayName { get; set; }

        [DataMember]
        public uint RecoveryPointCount { get; set; }

        /// <summary>
        /// Gets or sets the creation time of the newest recovery point; null when there is none.
        /// </summary>
        [DataMember]
        public DateTime? NewestDateTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the creation time of the oldest recovery point; null when there is none.
        /// </summary>
        [DataMember]
        public DateTime? OldestDateTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the bytes the recovery points take in their repositories.
        /// </summary>
        [DataMember]
        public ulong ProtectedDataBytes { get; set; }

        [DataMember]
        public bool IsEncryptedByRepository { get; set; }

        [DataMember]
        public bool IsEC2Instance { get; set; }

        /// <summary>
        /// Gets or sets the repository that holds the recovery points.
        /// </summary>
        [DataMember]
        public RepositorySummaryInfo RepositorySummaryInfo { get; set; }

        /// <summary>
        /// Gets or sets a second repository that holds recovery points of the agent (the relocation target), or null.
        /// </summary>
        [DataMember]
        public RepositorySummaryInfo SecondaryRepositorySummaryInfo { get; set; }
    }
}
