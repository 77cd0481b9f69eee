using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.HyperV
{
    [DataContract(Name = "hyperVVolumeSnapshotMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVolumeSnapshotMetadata
    {
        [DataMember]
        public bool IsSnapshotConsistent { get; set; }
    }
}
