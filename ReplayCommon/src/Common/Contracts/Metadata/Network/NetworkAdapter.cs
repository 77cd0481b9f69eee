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
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "status")]
        public NetworkConnectionStatus Status { get; set; }

        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }

        [DataMember(Name = "iPAddresses")]
        public List<string> IPAddresses { get; set; } = new List<string>();

        [DataMember(Name = "isPhysical")]
        public bool IsPhysical { get; set; }

        [DataMember(Name = "productName")]
        public string ProductName { get; set; }
    }
}
