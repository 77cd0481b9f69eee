using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.VolumeGroups
{
    [DataContract(Name = "volumeGroup", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeGroup
    {
        public VolumeGroup()
        {
            Volumes = new VolumesCollection();
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "volumes")]
        public VolumesCollection Volumes { get; set; }
    }
}
