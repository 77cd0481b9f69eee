/*
 * Carries one Hyper-V host's inventory, or that of the cluster it is a node of, as a data contract
 * with a fixed member order. The constructor gives the three collections empty instances, so code
 * building a summary can add to them at once. The other reference members start null.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// A Hyper-V host (or the cluster it is a node of) with its virtual machines.
    /// </summary>
    [DataContract(Name = "hyperVServerSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVServerSummary
    {
        /// <summary>
        /// DataContractSerializer doesn't run constructors, so a deserialized summary keeps these
        /// collections null when the data lacks them.
        /// </summary>
        public HyperVServerSummary()
        {
            VirtualMachines = new HyperVVirtualMachineSummaryCollection();
            ClusterNodes = new ClusterNodesCollection();
            SharedVirtualDisks = new HyperVSharedVhdxCollection();
        }

        /// <summary>The shared virtual disks (shared VHDX) of the cluster.</summary>
        [DataMember(Name = "sharedVirtualDisks", Order = 1)]
        public HyperVSharedVhdxCollection SharedVirtualDisks { get; set; }

        /// <summary>The DNS host name of the server.</summary>
        [DataMember(Name = "server", Order = 2)]
        public string Server { get; set; }

        [DataMember(Name = "displayName", Order = 3)]
        public string DisplayName { get; set; }

        /// <summary>The id of the host agent (the agent id the Core keeps for the host).</summary>
        [DataMember(Name = "serverId", Order = 4)]
        public Guid ServerId { get; set; }

        [DataMember(Name = "agentVersion", Order = 5)]
        public Version AgentVersion { get; set; }

        [DataMember(Name = "osFamily", Order = 6)]
        public Replay.Common.Contracts.Metadata.System.OperatingSystemFamily OSFamily { get; set; }

        [DataMember(Name = "processors", Order = 7)]
        public Replay.Common.Contracts.Metadata.System.ProcessorCollection Processors { get; set; }

        [DataMember(Name = "fullyQualifiedDomainName", Order = 8)]
        public string FullyQualifiedDomainName { get; set; }

        [DataMember(Name = "ipAddresses", Order = 9)]
        public Replay.Common.Contracts.Metadata.IPAddressesCollection IPAddresses { get; set; }
        /// <summary>
        /// Read these with IsClustered. Nothing here ties them together, so ClusterId stays
        /// Guid.Empty and ClusterName null until a caller sets them.
        /// </summary>
        [DataMember(Name = "clusterName", Order = 10)]
        public string ClusterName { get; set; }

        [DataMember(Name = "isClustered", Order = 11)]
        public bool IsClustered { get; set; }

        [DataMember(Name = "clusterId", Order = 12)]
        public Guid ClusterId { get; set; }

        [DataMember(Name = "clusterNodes", Order = 13)]
        public ClusterNodesCollection ClusterNodes { get; set; }

        /// <summary>
        /// The Order values 1 to 14 fix the element order in the serialized form, so renumbering or
        /// inserting a member changes what readers expect.
        /// </summary>
        [DataMember(Name = "virtualMachines", Order = 14)]
        public HyperVVirtualMachineSummaryCollection VirtualMachines { get; set; }
    }
}
