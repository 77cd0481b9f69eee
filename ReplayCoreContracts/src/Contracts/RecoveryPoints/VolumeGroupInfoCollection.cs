/*
 * A list of the volume groups of a recovery point, as RecoveryPointInfo.VolumeGroupInfos holds
 * them, serialized as a collection contract.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Volume groups of a recovery point.
    /// </summary>
    [CollectionDataContract]
    public class VolumeGroupInfoCollection : List<VolumeGroupInfo>
    {
        public VolumeGroupInfoCollection()
        {
        }

        /// <summary>
        /// Copies the groups in order.
        /// </summary>
        public VolumeGroupInfoCollection(IEnumerable<VolumeGroupInfo> items)
            : base(items)
        {
        }
    }
}
