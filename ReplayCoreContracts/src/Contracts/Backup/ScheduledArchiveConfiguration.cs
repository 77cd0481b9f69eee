using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Scheduling;

namespace Replay.Core.Contracts.Backup
{
    /// <summary>
    /// An archive job run on a schedule: archive recovery points to a location, or import the
    /// archive at a location.
    /// </summary>
    [DataContract(Name = "scheduledArchiveConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(ScheduledBackupJobConfiguration))]
    [KnownType(typeof(ScheduledRestoreJobConfiguration))]
    public abstract class ScheduledArchiveConfiguration : SchedulingConfiguration
    {
        protected ScheduledArchiveConfiguration()
        {
            AgentIds = new AgentIdsCollection();
        }

        [DataMember(Name = "agentIds")]
        public AgentIdsCollection AgentIds { get; set; }

        [DataMember(Name = "location")]
        public BackupLocation Location { get; set; }
    }
}
