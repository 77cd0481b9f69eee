/*
 * A named set of volumes that belong together. ToString lists their display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.VolumeGroups
{
    [DataContract(Name = "volumeGroup", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeGroup
    {
        public VolumeGroup()
        {
            // Starts with an empty collection so callers can add volumes without a null check.
            // Deserialization can still leave it null.
            Volumes = new VolumesCollection();
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "volumes")]
        public VolumesCollection Volumes { get; set; }

        /// <summary>
        /// The names of the group's volumes, as the restore warnings show the group.
        /// </summary>
        public override string ToString()
        {
            // A null Volumes is treated as empty. A volume with no Name adds null, which
            // string.Join writes as empty, so the output is "C:, , D:".
            return string.Join(", ", (Volumes ?? new VolumesCollection()).Select(v => v.Name == null ? null : v.Name.DisplayName));
        }
    }
}
