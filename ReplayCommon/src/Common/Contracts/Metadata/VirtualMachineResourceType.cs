using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "virtualMachineResourceType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum VirtualMachineResourceType
    {
        [EnumMember]
        None,

        [EnumMember]
        PhysicalComputer,

        [EnumMember]
        VirtualMachine,

        [EnumMember]
        HyperVVirtualMachine,

        [EnumMember]
        ClusteredHyperVVirtualMachine,

        [EnumMember]
        ClusterVirtualMachine,

        [EnumMember]
        ClusterResource,

        [EnumMember]
        SharedVolumes,

        [EnumMember]
        Csv,
    }
}
