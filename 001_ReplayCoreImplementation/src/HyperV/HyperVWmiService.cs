/*
 * Builds a summary of a Hyper-V host by querying it over WMI with the descriptor's credentials.
 * GetWmiHyperVServerSummary first reads the host's DNS and display names through
 * FillNameAndHostName, then lists the host's virtual machines. If the Windows cluster service
 * ClusSvc is running there, it also records the cluster nodes and cluster id, and adds VMs
 * reported by each node that were not already collected. Each entry's FullPath combines the
 * descriptor URI's scheme and port with an owner node name and the VM id. Failing to read the
 * host's names, or failing to reach any cluster node, ends the call with an exception rather than
 * a partial summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Implementation.WmiApi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.HyperV
{
    public class HyperVWmiService : IHyperVWmiService
    {
        private readonly IHyperVHelper _hyperVHelper;
        private readonly IHyperVWmiConnectionFactory _hyperVWmiConnectionFactory;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IWindowsFailoverClusterHelperFactory _windowsFailoverClusterHelperFactory;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public HyperVWmiService(IHyperVHelper hyperVHelper,
            IHyperVWmiConnectionFactory hyperVWmiConnectionFactory,
            IWmiWrapperFactory wmiWrapperFactory,
            IWindowsFailoverClusterHelperFactory windowsFailoverClusterHelperFactory)
        {
            _hyperVHelper = hyperVHelper;
            _hyperVWmiConnectionFactory = hyperVWmiConnectionFactory;
            _wmiWrapperFactory = wmiWrapperFactory;
            _windowsFailoverClusterHelperFactory = windowsFailoverClusterHelperFactory;
        }

        /// <summary>
        /// VirtualMachines ends up holding the host's own VMs first, then the VMs only cluster
        /// nodes report, in node order. The same credentials are used for three kinds of
        /// connection: a general WMI wrapper for names, service state and registry, a Hyper-V
        /// connection per machine for VM lists, and a cluster helper for the nodes.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's normal coupling")]
        public HyperVServerSummary GetWmiHyperVServerSummary(AgentDescriptor hyperVServerDescriptor)
        {
            _logger.Debug("Getting HyperV server '{0}' summary metadata through WMI remotely",
                hyperVServerDescriptor.HostName);

            var hyperVServerSummary = new HyperVServerSummary();
            // The wrapper is used again later for the ClusSvc check and the cluster registry
            // value, so it serves the whole call.
            var wmiWrapper = _wmiWrapperFactory.Create(
                hyperVServerDescriptor.HostName,
                hyperVServerDescriptor.Credentials.UserName, hyperVServerDescriptor.Credentials.PasswordDecrypted, true);

            // Must run before the VM loop, because the Server value filled here is the fallback
            // host for VMs that report no OwnerNode.
            FillNameAndHostName(hyperVServerSummary, wmiWrapper);

            _logger.Debug("Creating WMI connection to HyperV '{0}'", hyperVServerDescriptor.HostName);
            var hyperVWmiConnection = _hyperVWmiConnectionFactory.Create(hyperVServerDescriptor.HostName,
                hyperVServerDescriptor.Credentials.UserName, hyperVServerDescriptor.Credentials.PasswordDecrypted,
                HyperVVersion.Unknown);

            _logger.Debug("Getting HyperV virtual machines summaries...");
            foreach (var hyperVVirtualMachineSummary in _hyperVHelper.GetVirtualMachinesSummaries(hyperVWmiConnection))
            {
                // The path uses the VM's OwnerNode whenever it is set, even for non-cluster VMs,
                // and otherwise Server; e.g. a clustered VM owned by node2 gets node2 as its host,
                // while a local VM with no OwnerNode gets the host's DNS name.
                string virtualMachineFullPath = HyperVVMLocation.CreateLocation(
                    hyperVServerDescriptor.HostUri.Scheme,
                    hyperVVirtualMachineSummary.OwnerNode ?? hyperVServerSummary.Server,
                    hyperVServerDescriptor.HostUri.Port,
                    hyperVVirtualMachineSummary.Id.ToString());

                // Only cluster resources keep their reported OwnerNode; any other VM is attributed
                // to this host's Server. Id and VirtualMachineId both carry the VM id.
                hyperVServerSummary.VirtualMachines.Add(new HyperVVirtualMachineSummary
                {
                    Name = hyperVVirtualMachineSummary.Name,
                    Id = hyperVVirtualMachineSummary.Id,
                    VirtualMachineId = hyperVVirtualMachineSummary.Id,
                    OwnerNode = hyperVVirtualMachineSummary.ResourceType == VirtualMachineResourceType.ClusterResource
                        ? hyperVVirtualMachineSummary.OwnerNode
                        : hyperVServerSummary.Server,
                    FullPath = virtualMachineFullPath,
                    ResourceType = hyperVVirtualMachineSummary.ResourceType,
                    IsPoweredOn = hyperVVirtualMachineSummary.IsPoweredOn,
                    HostName = hyperVVirtualMachineSummary.HostName
                });
            }

            // A null result or any state other than Running skips all cluster handling, leaving
            // ClusterNodes and ClusterId unset.
            var clusterServiceInfo = wmiWrapper.GetServiceInfo("ClusSvc");

            if (clusterServiceInfo != null && clusterServiceInfo.State == State.Running)
            {
                _logger.Debug("Getting info about cluster nodes through WMI remotely");
                IWindowsFailoverClusterHelper windowsFailoverClusterHelper =
                    _windowsFailoverClusterHelperFactory.Create(hyperVServerDescriptor.HostName,
                        hyperVServerDescriptor.Credentials.UserName,
                        hyperVServerDescriptor.Credentials.PasswordDecrypted, true);

                var nodes = windowsFailoverClusterHelper.GetNodes();

                hyperVServerSummary.ClusterNodes = nodes;

                var clusterId = wmiWrapper.GetStringRegistryValue("Cluster", "ClusterInstanceID");

                // Guid.Parse throws if the returned string is null or not a GUID, which ends the
                // whole call.
                hyperVServerSummary.ClusterId = Guid.Parse(clusterId);

                foreach (ClusterNode nodeName in nodes)
                {
                    // The snapshot is retaken for each node, so VMs added from earlier nodes are
                    // excluded for later ones. Because it is taken before this node's list is
                    // scanned, entries within one node's own list are not compared with each
                    // other.
                    var virtualMachines = hyperVServerSummary.VirtualMachines.ToList();

                    IHyperVWmiConnection nodeConnection;
                    IEnumerable<HyperVVirtualMachineSummary> nodeVirtualMachines;

                    try
                    {
                        nodeConnection = _hyperVWmiConnectionFactory.Create(nodeName.FQDN,
                            hyperVServerDescriptor.Credentials.UserName,
                            hyperVServerDescriptor.Credentials.PasswordDecrypted, HyperVVersion.Unknown);

                        nodeVirtualMachines = _hyperVHelper.GetVirtualMachinesSummaries(nodeConnection);
                    }
                    catch (WmiException ex)
                    {
                        // Only WmiException is caught. It is rethrown with a localized message
                        // naming the node, so one unreachable node fails the entire summary; other
                        // exception types pass through unchanged.
                        _logger.WarnException(ex, "Can not connect to '{0}' node.", nodeName.Name);

                        string errorMessage =
                            SafeFormatter.Format(
                                VirtualizationLocalization.Culture, HyperVLocalization.ErrorClusterNodeIsUnreachable,
                                nodeName.Name);

                        throw new WmiException(errorMessage, ex);
                    }

                    // Filters by Id against the snapshot; e.g. a host with A and B and a node
                    // reporting B and C adds only C. The query is lazy but reads only the
                    // snapshot, so the additions below do not affect it.
                    var vmFromNode = nodeVirtualMachines.Where(nodeVm =>
                        !virtualMachines.Exists(vm => vm.Id == nodeVm.Id));

                    foreach (var nodeVM in vmFromNode)
                    {
                        string virtualMachineFullPath = HyperVVMLocation.CreateLocation(
                            hyperVServerDescriptor.HostUri.Scheme,
                            nodeVM.OwnerNode ?? nodeName.FQDN,
                            hyperVServerDescriptor.HostUri.Port,
                            nodeVM.Id.ToString());

                        // Same mapping as for host VMs, except that the node's FQDN replaces the
                        // host's Server for non-cluster VMs and for paths without an OwnerNode.
                        hyperVServerSummary.VirtualMachines.Add(new HyperVVirtualMachineSummary
                        {
                            Name = nodeVM.Name,
                            Id = nodeVM.Id,
                            VirtualMachineId = nodeVM.Id,
                            OwnerNode = nodeVM.ResourceType == VirtualMachineResourceType.ClusterResource
                                ? nodeVM.OwnerNode
                                : nodeName.FQDN,
                            FullPath = virtualMachineFullPath,
                            ResourceType = nodeVM.ResourceType,
                            IsPoweredOn = nodeVM.IsPoweredOn,
                            HostName = nodeVM.HostName
                        });
                    }
                }
            }

            return hyperVServerSummary;
        }

        /// <summary>
        /// Copies DNSHostName into Server and Name into DisplayName from the first
        /// Win32_ComputerSystem row; with no row, both stay unchanged. Any exception, including one
        /// from the query itself, is logged and rethrown as AgentConnectionException with a
        /// localized host-name message.
        /// </summary>
        private static void FillNameAndHostName(HyperVServerSummary hyperVServerSummary, IWmiWrapper wmiWrapper)
        {
            try
            {
                string query = string.Format(CultureInfo.InvariantCulture,
                    "Select Name, DNSHostName From {0}",
                    "Win32_ComputerSystem");

                var computerSystemObject = wmiWrapper.ExecuteQuery(query).FirstOrDefault();

                if (computerSystemObject != null)
                {
                    hyperVServerSummary.Server = computerSystemObject.ToStringSafe("DNSHostName");
                    hyperVServerSummary.DisplayName = computerSystemObject.ToStringSafe("Name");
                }
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex,
                    "Can not resolve hostname {0}. Probably there is some dns issue", wmiWrapper.HostName);

                string message = SafeFormatter.Format(VirtualizationLocalization.Culture,
                    HyperVLocalization.HostNameResolveError, wmiWrapper.HostName);

                throw new AgentConnectionException(message, ex);
            }
        }
    }
}
