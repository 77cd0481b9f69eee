/*
 * The archiving kind of scheduled archive job, taking recovery points of its AgentIds to its
 * Location.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Scheduling;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "scheduledBackupJobConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ScheduledBackupJobConfiguration : ScheduledArchiveConfiguration
    {
        [DataMember(Name = "buildChain")]
        public bool BuildChain { get; set; }

        /// <summary>
        /// Matches the value that IScheduledBackupService.SetLastArchivedRecoveryPointTimestamp
        /// takes per schedule. It stays DateTime.MinValue until something assigns it.
        /// </summary>
        [DataMember(Name = "lastArchivedRecoveryPointTimestamp")]
        public DateTime LastArchivedRecoveryPointTimestamp { get; set; }
    }
}
