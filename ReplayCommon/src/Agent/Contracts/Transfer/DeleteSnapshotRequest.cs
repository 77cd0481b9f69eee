/*
 * Data contract naming volumes, as one string and as a collection, together with a success flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "deleteSnapshotRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DeleteSnapshotRequest
    {
        public DeleteSnapshotRequest()
        {
            // DataContractSerializer does not run this constructor when it deserializes, so a
            // received request holds null here if the "volumes" element is absent.
            Volumes = new VolumeNameCollection();
        }

        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "volumeName")]
        public string VolumeName { get; set; }

        [DataMember(Name = "volumes")]
        public VolumeNameCollection Volumes { get; set; }
    }
}
