/*
 * Carries the settings of a job that writes recovery points to an archive location: the target,
 * segment size, date range, replication options and restore mapping. IsScheduled is derived from
 * the schedule id and is not serialized.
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
    [DataContract(Name = "backupJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// Starts both collections empty so a request built in code can be filled at once; the data
        /// contract serializer does not run constructors, so after deserialization they hold only
        /// what the payload gave.
        /// </summary>
        public BackupJobRequest()
        {
            RemoteSlaveCoreIds = new SlaveCoreIdsCollection();
            AgentsRepositoriesForRestore = new AgentRepositoryRelationshipCollection();
        }

        [DataMember(Name = "location")]
        public BackupLocation Location { get; set; }

        [DataMember(Name = "isSeedDrive")]
        public bool IsSeedDrive { get; set; }

        [DataMember(Name = "slaveCoreId")]
        public Guid SlaveCoreId { get; set; }

        [DataMember(Name = "remoteSlaveCoreIds")]
        public SlaveCoreIdsCollection RemoteSlaveCoreIds { get; set; }

        [DataMember(Name = "agentsRepositoriesForRestore")]
        public AgentRepositoryRelationshipCollection AgentsRepositoriesForRestore { get; set; }

        [DataMember(Name = "maxSegmentSizeMB")]
        public int MaxSegmentSizeMB { get; set; }

        [DataMember(Name = "scheduleConfigurationId")]
        public Guid ScheduleConfigurationId { get; set; }

        /// <summary>
        /// A ScheduleConfigurationId left at Guid.Empty makes this false; any other id makes it
        /// true.
        /// </summary>
        public bool IsScheduled
        {
            get { return ScheduleConfigurationId != Guid.Empty; }
        }

        [DataMember(Name = "buildChain")]
        public bool BuildChain { get; set; }

        [DataMember(Name = "includeReplicatedRPs")]
        public bool IncludeReplicatedRPs { get; set; }

        [DataMember(Name = "startDate")]
        public DateTime StartDate { get; set; }

        [DataMember(Name = "endDate")]
        public DateTime EndDate { get; set; }

        [DataMember(Name = "backupVersion")]
        public BackupVersion BackupVersion { get; set; }

        [DataMember(Name = "comments")]
        public string Comments { get; set; }
    }
}
