namespace Replay.Core.Contracts.Repositories.O3E.Phantom
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.O3E.Phantom.Migration;

    /// <summary>
    /// Asks to migrate the recovery points of an agent from its DVM repository to an O3E repository.
    /// </summary>
    [DataContract]
    public class AgentMigrationJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public MigrationConfiguration MigrationConfiguration { get; set; }

        /// <summary>
        /// Set when the job resumes a migration that a stop of the Core interrupted.
        /// </summary>
        [DataMember]
        public bool RecoverAfterCoreStop { get; set; }

        /// <summary>
        /// The nightly job the migration runs as a part of; empty for a migration the user started.
        /// </summary>
        [DataMember]
        public Guid NightlyJobTransactionId { get; set; }
    }
}
