/*
 * The summary of one storage volume, serialized as a data contract: its Windows disk number,
 * capacity, name, device id, and the controller and enclosure it sits on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    [DataContract(Name = "storageVolumeSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StorageVolumeSummary
    {
        [DataMember(Name = "diskSystemNumber")]
        public uint DiskSystemNumber { get; set; }

        [DataMember(Name = "capacity")]
        public ulong Capacity { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "controllerId")]
        public string ControllerId { get; set; }

        [DataMember(Name = "controllerName")]
        public string ControllerName { get; set; }

        [DataMember(Name = "enclosureId")]
        public string EnclosureId { get; set; }

        /// <summary>
        /// A list of enclosure names kept beside the single EnclosureId; no constructor sets it, so
        /// it is null until assigned.
        /// </summary>
        [DataMember(Name = "enclosuresName")]
        public List<string> EnclosuresName { get; set; }
    }
}
