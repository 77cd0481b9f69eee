/*
 * Wraps a single volume image id string in its own data contract, so AgentSeedDriveInfo can list
 * ids through SeedDriveVolumeImageIdCollection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    [Serializable]
    [DataContract(Name = "seedDriveVolumeImageId", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SeedDriveVolumeImageId
    {
        [DataMember(Name = "volumeImageId")]
        public string VolumeImageId { get; set; }
    }
}
