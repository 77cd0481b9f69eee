/*
 * Request to restore a recovery point onto a target; it is passed to
 * IRollbackService.StartRollback, which returns the id of the queued job. Source volumes and disks
 * are mapped by string key to target names, and the request can also carry automatic partitioning
 * inputs. The boolean flags change how the restore treats mounts, Exchange, instant restore and
 * the system volume.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Rollback
{
    [DataContract(Name = "rollbackJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RollbackJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// Both maps start empty, so a request with no mappings has zero entries rather than null;
        /// deserialized requests without them get null, because the serializer does not run this
        /// constructor.
        /// </summary>
        public RollbackJobRequest()
        {
            SourceTargetVolumesMap = new Dictionary<string, VolumeName>();
            SourceTargetDisksMap = new Dictionary<string, DiskName>();
        }

        [DataMember(Name = "target")]
        public RollbackTarget Target { get; set; }

        [DataMember(Name = "recoveryPointId")]
        public string RecoveryPointId { get; set; }

        /// <summary>
        /// Each source key maps to exactly one target VolumeName, and adding the same key twice
        /// throws.
        /// </summary>
        [DataMember(Name = "sourceTargetVolumesMap")]
        public Dictionary<string, VolumeName> SourceTargetVolumesMap { get; set; }

        [DataMember(Name = "sourceTargetDisksMap")]
        public Dictionary<string, DiskName> SourceTargetDisksMap { get; set; }

        /// <summary>
        /// Null unless set, because nothing here creates it.
        /// </summary>
        [DataMember(Name = "autoPartitionInputs")]
        public AutoPartitionInputs AutoPartitionInputs { get; set; }

        [DataMember(Name = "baseMountPointPath")]
        public string BaseMountPointPath { get; set; }

        [DataMember(Name = "isTriggeredFromCloud")]
        public bool IsTriggeredFromCloud { get; set; }

        [DataMember(Name = "autoRemountDatabases")]
        public bool AutoRemountDatabases { get; set; }

        [DataMember(Name = "forceStopExchangeServer")]
        public bool ForceStopExchangeServer { get; set; }

        [DataMember(Name = "autoRestartExchangeServer")]
        public bool AutoRestartExchangeServer { get; set; }

        [DataMember(Name = "enableInstant")]
        public bool EnableInstant { get; set; }

        [DataMember(Name = "forceDismount")]
        public bool ForceDismount { get; set; }

        [DataMember(Name = "systemVolumeAsBootable")]
        public bool SystemVolumeAsBootable { get; set; }
    }
}
