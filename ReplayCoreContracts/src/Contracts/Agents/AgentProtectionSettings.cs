/*
 * Stores what a core needs to protect and reach one machine: its address, credentials, client and
 * server certificate data, type and flags, parent links and tags. ToDescriptor builds an
 * AgentDescriptor for a given id from a subset of these settings. It adds the flags implied by the
 * agent type on top of the stored ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Repositories;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.ServiceHost;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "agentProtectionSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentProtectionSettings
    {
        [DataMember(Name = "agentType")]
        public AgentType AgentType { get; set; }

        [DataMember(Name = "clientCertificate")]
        public string ClientCertificate { get; set; }

        [DataMember(Name = "clientCertificateThumbprint")]
        public string ClientCertificateThumbprint { get; set; }

        [DataMember(Name = "credentials")]
        public AgentCredentials Credentials { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// A Uri here, unlike the string HostUri on AgentInfo, so ToDescriptor can read the host
        /// part directly.
        /// </summary>
        [DataMember(Name = "hostUri")]
        public Uri HostUri { get; set; }

        [DataMember(Name = "hyperVResourceType")]
        public VirtualMachineResourceType HyperVResourceType { get; set; }

        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "isVolumeGroupingEnabled")]
        public bool IsVolumeGroupingEnabled { get; set; }

        [DataMember(Name = "lastKnownVersion")]
        public Version LastKnownVersion { get; set; }

        [DataMember(Name = "machineDetails")]
        public string MachineDetails { get; set; }

        /// <summary>
        /// Combined with the type-derived flags in ToDescriptor, so bits set here are always kept
        /// in the descriptor.
        /// </summary>
        [DataMember(Name = "machineFlags")]
        public MachineFlags MachineFlags { get; set; }

        [DataMember(Name = "metadataCredentials")]
        public MetadataCredentials MetadataCredentials { get; set; }

        [DataMember(Name = "parentAgentId")]
        public Guid ParentAgentId { get; set; }

        [DataMember(Name = "parentClusterAgentId")]
        public Guid ParentClusterAgentId { get; set; }

        /// <summary>
        /// Kept as a string, so its format is whatever the writer chose, and it is not parsed here.
        /// </summary>
        [DataMember(Name = "protectionTimestamp")]
        public string ProtectionTimestamp { get; set; }

        [DataMember(Name = "serverCertificateThumbprint")]
        public string ServerCertificateThumbprint { get; set; }

        [DataMember(Name = "tags")]
        public string Tags { get; set; }

        /// <summary>
        /// Builds a new descriptor under the given id from the type, credentials, display name,
        /// address and metadata credentials. HostName is the Uri's host part, or null when HostUri
        /// is null; for example, a HostUri whose host is srv01 gives HostName srv01. MachineFlags
        /// is the bitwise OR of the stored flags and those AgentDescriptor.GetMachineFlags returns
        /// for AgentType, so that step only adds bits. Tags, certificates, timestamp and parent ids
        /// are not carried into the descriptor.
        /// </summary>
        public AgentDescriptor ToDescriptor(Guid agentId) { return new AgentDescriptor { Id = agentId, AgentType = AgentType, Credentials = Credentials, DisplayName = DisplayName, HostName = HostUri == null ? null : HostUri.Host, HostUri = HostUri, MachineFlags = MachineFlags | AgentDescriptor.GetMachineFlags(AgentType), MetadataCredentials = MetadataCredentials }; }
    }
}
