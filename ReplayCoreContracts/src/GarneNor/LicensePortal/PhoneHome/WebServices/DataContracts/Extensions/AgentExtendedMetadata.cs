/*
 * Extra facts about an agent, sent as AgentPhoneHomeData.ExtendedMetadata: encryption, hosted
 * Exchange and SQL servers, and virtualization.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions
{
    [DataContract(Name = "AgentExtendedMetadata", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions")]
    public class AgentExtendedMetadata
    {
        [DataMember]
        public bool IsEncrypted { get; set; }

        [DataMember]
        public bool HasExchangeServer { get; set; }

        /// <summary>
        /// Exchange gets a single metadata object while SQL Server below gets a list. Each Has flag
        /// is set independently of its metadata member.
        /// </summary>
        [DataMember]
        public ExtendedServerMetadata ExchangeServerMetadata { get; set; }

        [DataMember]
        public bool HasSqlServer { get; set; }

        [DataMember]
        public List<ExtendedServerMetadata> SQLServerMetadata { get; set; }

        [DataMember]
        public bool IsVirtualized { get; set; }

        /// <summary>
        /// Enum of the Extensions namespace; ToVirtualHostTypeDefinition maps a machine's
        /// VirtualMachineType to it.
        /// </summary>
        [DataMember]
        public VirtualHostTypeDefinition VirtualHostType { get; set; }

        [DataMember]
        public MachineFlags MachineFlags { get; set; }
    }
}
