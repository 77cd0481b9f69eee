/*
 * Per-hypervisor record that HeartbeatV7 of IPhoneHome takes as an array next to the core and
 * agent data; the older Heartbeat has no parameter for it. It repeats the agent record's host and
 * space members and adds the hypervisor's id, its HypervisorType and the ids of its children. It
 * lives in its own Hypervisor namespace, both in C# and on the wire.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;
using Replay.Common.Contracts.Metadata;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Hypervisor
{
    [DataContract(Name = "HypervisorPhoneHomeData", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Hypervisor")]
    public class HypervisorPhoneHomeData
    {
        [DataMember]
        public Guid HypervisorId { get; set; }

        [DataMember]
        public HypervisorType CurrentType { get; set; }

        /// <summary>
        /// Child ids are plain strings, not Guids, so their format is whatever the Core fills in.
        /// </summary>
        [DataMember]
        public List<string> ChildIdCollection { get; set; }

        [DataMember]
        public Collection<Processor> ProcessorCollection { get; set; }

        [DataMember]
        public long TotalProtectedUsedVolumesSpace { get; set; }

        [DataMember]
        public long TotalProtectedVolumesSpace { get; set; }

        [DataMember]
        public long ProtectedSpace { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string GatewayAddress { get; set; }

        [DataMember]
        public string IPAddress { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public DateTime ProtectedTimestamp { get; set; }

        [DataMember]
        public string OS { get; set; }

        [DataMember]
        public string Version { get; set; }
    }
}
