/*
 * Describes one network adapter of a machine: its names, connection state, whether it is enabled
 * or physical, and its IP addresses as text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Metadata.Network
{
    [DataContract(Name = "networkAdapter", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NetworkAdapter
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "description", Order = 2)]
        public string Description { get; set; }

        /// <summary>
        /// Unknown (0) until set.
        /// </summary>
        [DataMember(Name = "status", Order = 3)]
        public NetworkConnectionStatus Status { get; set; }

        [DataMember(Name = "isEnabled", Order = 4)]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// The initializer makes it an empty list for new objects; DataContractSerializer skips
        /// initializers when it builds an object, so an absent element leaves it null. The wire
        /// name keeps its lower-case i, and renaming it changes the contract.
        /// </summary>
        [DataMember(Name = "iPAddresses", Order = 5)]
        public List<string> IPAddresses { get; set; } = new List<string>();

        [DataMember(Name = "isPhysical", Order = 6)]
        public bool IsPhysical { get; set; }

        [DataMember(Name = "productName", Order = 7)]
        public string ProductName { get; set; }
    }
}
