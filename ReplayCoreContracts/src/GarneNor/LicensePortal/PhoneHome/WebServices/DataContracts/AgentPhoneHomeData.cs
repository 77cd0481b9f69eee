/*
 * Per-agent record of the heartbeat: Heartbeat and HeartbeatV7 of IPhoneHome take an array of
 * these next to the Core's CorePhoneHomeData. Every property is a plain data member with no
 * checks, so reference members may go out as null. No member sets Name or Order, so the wire names
 * are the property names and the serializer writes them in alphabetical order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "AgentPhoneHomeData", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public class AgentPhoneHomeData
    {
        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public DateTime ProtectedTimestamp { get; set; }

        [DataMember]
        public string IPAddress { get; set; }

        [DataMember]
        public string GatewayAddress { get; set; }

        [DataMember]
        public string AgentLastStatus { get; set; }

        [DataMember]
        public long ProtectedSpace { get; set; }

        [DataMember]
        public long TotalProtectedUsedVolumesSpace { get; set; }

        [DataMember]
        public long TotalProtectedVolumesSpace { get; set; }

        [DataMember]
        public string OS { get; set; }

        [DataMember]
        public bool IsPaused { get; set; }

        [DataMember]
        public bool IsReplicated { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public bool IsVirtual { get; set; }

        [DataMember]
        public int Mode { get; set; }

        /// <summary>
        /// Nested contract from the Extensions namespace; the agent's encryption, hosted servers
        /// and virtualization details travel here rather than as top-level members.
        /// </summary>
        [DataMember]
        public AgentExtendedMetadata ExtendedMetadata { get; set; }

        [DataMember]
        public Collection<Processor> ProcessorCollection { get; set; }

        [DataMember]
        public ReplicatedCore ReplicatedFrom { get; set; }
    }
}
