/*
 * Describes how to reach a machine and what kind it is: type, flags, display name, host name and
 * URI, SSH port and two credential sets, all serialized as a data contract. The public static
 * factories all build through one private Create method, which derives the flags from the type,
 * turns the port and scheme into HostUri and falls back to the host name for display. The clone
 * methods make shallow copies and then either drop both credential sets or move the address to
 * another host.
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
    [DataContract(Name = "agentDescriptor", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentDescriptor
    {
        [DataMember(Name = "agentType")]
        public AgentType AgentType { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the Credentials, MetadataCredentials and
        /// HostUri objects. Changing a password through the copy's Credentials therefore also
        /// changes the original's.
        /// </summary>
        public AgentDescriptor Clone() { return (AgentDescriptor)MemberwiseClone(); }

        /// <summary>
        /// Only the copy's references are set to null, so the original keeps both credential
        /// objects.
        /// </summary>
        public AgentDescriptor CloneWithoutCredentials() { var clone = Clone(); clone.Credentials = null; clone.MetadataCredentials = null; return clone; }
        /// <summary>A copy that differs only in the host of its address (e.g. a virtual machine moved to another cluster node).</summary>
        public AgentDescriptor CloneWithNewHostName(string hostName) { var clone = Clone(); clone.HostName = hostName; clone.HostUri = HostUri == null ? null : new UriBuilder(HostUri) { Host = hostName }.Uri; return clone; }

        [DataMember(Name = "credentials")]
        public AgentCredentials Credentials { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Unknown type, so GetMachineFlags gives None. Like the other public factories, it
        /// defaults to SSH port 22 and HTTPS.
        /// </summary>
        public static AgentDescriptor GetEmptyDescriptor(string userName, string password, string displayName, string hostName, uint port, uint sshPort = 22, bool useHttps = true) { return Create(AgentType.Unknown, userName, password, displayName, hostName, port, sshPort, useHttps); }

        public static AgentDescriptor GetProtectedAgentDescriptor(string userName, string password, string displayName, string hostName, uint port, uint sshPort = 22, bool useHttps = true) { return Create(AgentType.ProtectedAgent, userName, password, displayName, hostName, port, sshPort, useHttps); }

        public static AgentDescriptor GetEsxVirtualMachineDescriptor(string userName, string password, string displayName, string hostName, uint port, uint sshPort = 22, bool useHttps = true) { return Create(AgentType.EsxVirtualMachine, userName, password, displayName, hostName, port, sshPort, useHttps); }

        public static AgentDescriptor GetHyperVServerDescriptor(string userName, string password, string displayName, string hostName, uint port, uint sshPort = 22, bool useHttps = true) { return Create(AgentType.HyperVServer, userName, password, displayName, hostName, port, sshPort, useHttps); }

        /// <summary>
        /// Built as a Hyper-V server, so the flags start as HyperV, and the OR adds
        /// HyperVClusterNode to give both. The SSH port 22 and HTTPS are fixed, and a null display
        /// name becomes the host name.
        /// </summary>
        public static AgentDescriptor GetHyperVClusterNodeDescriptor(string userName, string password, string displayName, string hostName, uint port) { var descriptor = Create(AgentType.HyperVServer, userName, password, displayName ?? hostName, hostName, port, 22, true); descriptor.MachineFlags |= MachineFlags.HyperVClusterNode; return descriptor; }

        public static AgentDescriptor GetHyperVVirtualMachineDescriptor(string userName, string password, string displayName, string hostName, uint port, uint sshPort = 22, bool useHttps = true) { return Create(AgentType.HyperVVirtualMachine, userName, password, displayName, hostName, port, sshPort, useHttps); }

        /// <summary>
        /// Example: useHttps true, host srv01, port 8006 gives a URI with scheme https, host srv01
        /// and port 8006. A null host becomes an empty string in the URI only, while HostName stays
        /// null. The port is cast to int, and UriBuilder throws for values above 65535. A null or
        /// empty display name becomes the host name. Only UserName and PasswordDecrypted are set on
        /// the credentials, MetadataCredentials stays null and Id stays Guid.Empty.
        /// </summary>
        private static AgentDescriptor Create(AgentType agentType, string userName, string password, string displayName, string hostName, uint port, uint sshPort, bool useHttps) { return new AgentDescriptor { AgentType = agentType, MachineFlags = GetMachineFlags(agentType), Credentials = new AgentCredentials { UserName = userName, PasswordDecrypted = password }, DisplayName = string.IsNullOrEmpty(displayName) ? hostName : displayName, HostName = hostName, HostUri = new UriBuilder(useHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, hostName ?? string.Empty, (int)port).Uri, SshPort = sshPort }; }

        /// <summary>The flags a machine of a kind always carries: a machine with an agent (Agent), an ESXi host (Vmware) and a Hyper-V host (HyperV).</summary>
        public static MachineFlags GetMachineFlags(AgentType agentType) { return agentType == AgentType.ProtectedAgent ? MachineFlags.Agent : agentType == AgentType.EsxServer ? MachineFlags.Vmware : agentType == AgentType.HyperVServer ? MachineFlags.HyperV : MachineFlags.None; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        /// <summary>
        /// Stored alongside HostName. The factories and CloneWithNewHostName set both, but setting
        /// either property directly does not update the other.
        /// </summary>
        [DataMember(Name = "hostUri")]
        public Uri HostUri { get; set; }

        /// <summary>
        /// No factory assigns it, so a new descriptor carries Guid.Empty until a caller sets it.
        /// </summary>
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        /// <summary>
        /// A combinable flags value. Each factory sets the base flag for its type, and the
        /// cluster-node factory adds a second flag with |=.
        /// </summary>
        [DataMember(Name = "machineFlags")]
        public MachineFlags MachineFlags { get; set; }

        /// <summary>
        /// No factory sets it. Clone shares it, and CloneWithoutCredentials clears it on the copy.
        /// </summary>
        [DataMember(Name = "metadataCredentials")]
        public MetadataCredentials MetadataCredentials { get; set; }

        /// <summary>
        /// The factories set it to 22 unless the caller passes another port. It is kept apart from
        /// the port inside HostUri.
        /// </summary>
        [DataMember(Name = "sshPort")]
        public uint SshPort { get; set; }
    }
}
