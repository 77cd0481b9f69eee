/*
 * Metadata shared by machine descriptions: network adapters, IP addresses, memory and processors,
 * on top of the summary's id, volumes and virtual machine type. Base members serialize first, then
 * these in their Order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "commonMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CommonMetadata : CommonSummaryMetadata, ICommonMetadata
    {
        /// <summary>
        /// Order values restart at 1 here because ordering applies within each class level, after
        /// all base-class members.
        /// </summary>
        [DataMember(Name = "networkAdapters", Order = 1)]
        public NetworkAdapterCollection NetworkAdapters { get; set; }

        /// <summary>The addresses of the machine.</summary>
        [DataMember(Name = "iPAddresses", Order = 2)]
        public IPAddressesCollection IPAddresses { get; set; }

        [DataMember(Name = "physicalMemory", Order = 3)]
        public ulong PhysicalMemory { get; set; }

        [DataMember(Name = "processors", Order = 4)]
        public Replay.Common.Contracts.Metadata.System.ProcessorCollection Processors { get; set; }
    }
}
