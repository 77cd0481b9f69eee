/*
 * A child background job request that wraps a whole backup job request. No constructor creates the
 * wrapped request, so it is null unless it is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Tapes
{
    [DataContract(Name = "createArchiveJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CreateArchiveJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "backupJobRequest")]
        public BackupJobRequest BackupJobRequest { get; set; }
    }
}
