/*
 * Full metadata of a Core machine: OS version and path, identity, deduplication and single
 * instance storage support, version, architecture, disks and volumes, added to the common machine
 * metadata. Base members serialize first; none of these sets an Order, so they follow
 * alphabetically by data member name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "coreMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreMetadata : CommonMetadata
    {
        /// <summary>
        /// A free-form string here, while the agent summary uses the OperatingSystemFamily enum for
        /// its OS version.
        /// </summary>
        [DataMember(Name = "oSVersion")]
        public string OSVersion { get; set; }

        /// <summary>
        /// Separate from the inherited AgentId; nothing here keeps the two equal.
        /// </summary>
        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }


        [DataMember(Name = "isEc2Instance")]
        public bool IsEc2Instance { get; set; }

        [DataMember(Name = "isSingleInstanceStorageSupported")]
        public bool IsSingleInstanceStorageSupported { get; set; }

        [DataMember(Name = "oSPath")]
        public string OSPath { get; set; }

        /// <summary>
        /// Distinct from IsSingleInstanceStorageSupported; each flag is set independently.
        /// </summary>
        [DataMember(Name = "oSSupportsDeduplication")]
        public bool OSSupportsDeduplication { get; set; }

        [DataMember(Name = "torritixServiceTag")]
        public string TorritixServiceTag { get; set; }

        [DataMember(Name = "version")]
        public Version Version { get; set; }
        [DataMember(Name = "osArchitecture")]
        public ProcessorArchitecture OSArchitecture { get; set; }
        [DataMember(Name = "disks")]
        public DisksCollection Disks { get; set; }
        [DataMember(Name = "volumes")]
        public VolumesCollection Volumes { get; set; }

    }
}
