/*
 * Holds the parameters of an archive import that runs as a child background job. They are where
 * the archive is, which core, backup and manifest inside it, which slave core, and how to treat
 * errors, storing and repositories.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Backup
{
    /// <summary>
    /// Carries every field of RestoreJobRequest except AutoAssignRepositories. It derives from
    /// ChildBackgroundJobRequest rather than BackgroundJobRequest.
    /// </summary>
    [DataContract(Name = "restoreArchiveJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RestoreArchiveJobRequest : ChildBackgroundJobRequest
    {
        public RestoreArchiveJobRequest()
        {
            // Empty only for objects built in code. DataContractSerializer does not run this
            // constructor, so data without agentsRepositoriesForRestore leaves the collection
            // null.
            AgentsRepositoriesForRestore = new AgentRepositoryRelationshipCollection();
        }

        /// <summary>
        /// Typed as the abstract base, so any of the four location kinds listed as known types on
        /// BackupLocation can be sent here.
        /// </summary>
        [DataMember(Name = "location")]
        public BackupLocation Location { get; set; }

        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "backupId")]
        public Guid BackupId { get; set; }

        [DataMember(Name = "manifestId")]
        public Guid ManifestId { get; set; }

        [DataMember(Name = "slaveCoreId")]
        public Guid SlaveCoreId { get; set; }

        [DataMember(Name = "previousSegmentIndex")]
        public int PreviousSegmentIndex { get; set; }

        [DataMember(Name = "isSeedDrive")]
        public bool IsSeedDrive { get; set; }

        [DataMember(Name = "ignoreArchiveErrors")]
        public bool IgnoreArchiveErrors { get; set; }

        [DataMember(Name = "enableSafeDataStoring")]
        public bool EnableSafeDataStoring { get; set; }

        [DataMember(Name = "agentsRepositoriesForRestore")]
        public AgentRepositoryRelationshipCollection AgentsRepositoriesForRestore { get; set; }
    }
}
