/*
 * Core-level record of the heartbeat, passed as coreData to Heartbeat, HeartbeatV7 and
 * ValidateGroupKey of IPhoneHome. It holds identity, repository consumption in two long counters,
 * a host description, the CoreFeature value, nested CoreExtendedMetadata and a processor list. No
 * member sets Name, so the property names are the wire names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "CorePhoneHomeData", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public class CorePhoneHomeData
    {
        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public long ConsumedRepository { get; set; }

        [DataMember]
        public long ConsumedReplicationRepository { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public string OS { get; set; }

        /// <summary>
        /// Type is a short rather than an enum, so whatever numeric code the Core fills in is sent
        /// as is, with no named value.
        /// </summary>
        [DataMember]
        public short Type { get; set; }

        [DataMember]
        public string GatewayAddress { get; set; }

        [DataMember]
        public string IPAddress { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string ServiceTag { get; set; }

        [DataMember]
        public CoreExtendedMetadata ExtendedMetadata { get; set; }

        [DataMember]
        public CoreFeature CoreFeature { get; set; }

        [DataMember]
        public Collection<Processor> ProcessorCollection { get; set; }
    }
}
