/*
 * Holds every scheduled archive job, the object that IScheduledBackupService.ScheduledBackups
 * exposes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Scheduling;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "scheduledArchivesSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ScheduledArchivesSettings
    {
        public ScheduledArchivesSettings()
        {
            // Empty only for new objects. DataContractSerializer skips constructors, so data
            // without scheduledArchives leaves the collection null.
            ScheduledArchives = new ScheduledArchiveConfigurationCollection();
        }

        [DataMember(Name = "scheduledArchives")]
        public ScheduledArchiveConfigurationCollection ScheduledArchives { get; set; }
    }
}
