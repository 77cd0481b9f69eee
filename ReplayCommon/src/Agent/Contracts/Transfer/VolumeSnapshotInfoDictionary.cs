/*
 * Maps volume names to snapshot info; each entry serializes as "volumeSnapshot" with "volumeName"
 * and "snapshotInfo" children, and lookups rely on VolumeName's own equality.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [CollectionDataContract(Name = "volumeSnapshotInfoDictionary", Namespace = "http://ralridor.com/management/api/2010/05", ItemName = "volumeSnapshot", KeyName = "volumeName", ValueName = "snapshotInfo")]
    public class VolumeSnapshotInfoDictionary : Dictionary<VolumeName, VolumeSnapshotInfo>
    {
    }
}
