/*
 * Carries the settings of a job that checks an archive: the location to read, a core id, whether
 * the location is a seed drive, and which targets to check, given as CheckBackupTargets, each
 * under its wire name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Backup.Checks
{
    [DataContract(Name = "checkBackupJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CheckBackupJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "location")]
        public BackupLocation Location { get; set; }

        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "isSeedDrive")]
        public bool IsSeedDrive { get; set; }

        [DataMember(Name = "checkBackupTargets")]
        public CheckBackupTargets CheckBackupTargets { get; set; }
    }
}
