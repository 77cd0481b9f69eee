/*
 * The import kind of scheduled archive job. It adds the core whose images are taken from the
 * archive and the repository they go to by default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Scheduling;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "scheduledRestoreJobConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ScheduledRestoreJobConfiguration : ScheduledArchiveConfiguration
    {
        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "defaultRepositoryId")]
        public Guid DefaultRepositoryId { get; set; }
    }
}
