/*
 * Child rollback request that names a target volume, the volume counterpart of
 * DiskRollbackJobRequest; its other members come from ChildRollbackJobRequest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Rollback
{
    [DataContract(Name = "volumeRollbackJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeRollbackJobRequest : ChildRollbackJobRequest
    {
        [DataMember(Name = "volumeName")]
        public VolumeName VolumeName { get; set; }
    }
}
