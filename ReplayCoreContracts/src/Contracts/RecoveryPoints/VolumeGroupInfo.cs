namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Repositories;
    using Replay.Common.Contracts.ShadowCopy;
    using Replay.Core.Contracts.RecoveryPoints.Components;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// The volume images of a recovery point that belong to one volume group, with the applications found on them together.
    /// </summary>
    [DataContract]
    public class VolumeGroupInfo
    {
        public VolumeGroupInfo()
        {
            VolumeImageInfos = new VolumeImageInfoCollection();
            VolumeGroupComponents = new VolumeImageComponents();
        }

        [DataMember]
        public VolumeImageInfoCollection VolumeImageInfos { get; set; }

        [DataMember]
        public VolumeImageComponents VolumeGroupComponents { get; set; }
    }
}
