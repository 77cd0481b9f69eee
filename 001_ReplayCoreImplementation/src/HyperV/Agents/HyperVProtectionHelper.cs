/*
 * Protects, refreshes, pauses, resumes and unprotects the disk files of Hyper-V virtual machines
 * by sending requests to the parent Hyper-V server agent, to every active cluster node when all
 * files sit on CSV, and to protected agents on the owner hosts of remote disks. Each public entry
 * point first splits the requested volume names into local and remote device volumes using the
 * virtual machine's metadata, then handles the two sets separately. File ids returned by the
 * agents are written back into the AgentProtectionConfiguration volumes and into AgentVolume
 * objects. Pause and resume record one outcome per volume in a PauseResumeProtectionResult, remote
 * volumes before local ones. The only shared state is the agents provider and client factory
 * passed to the constructor; everything else is carried in the caller's configuration and result
 * objects, which are changed in place.
 */
namespace Replay.Core.Implementation.HyperV.Agents
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using Replay.Agent.Contracts.HyperV.Protection;
    using Replay.Common.Contracts;
    using Replay.Common.Contracts.CollectionAlgorithms;
    using Replay.Common.Contracts.CollectionDataContracts;
    using Replay.Common.Contracts.Exceptions;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Utilities;
    using Replay.Common.Contracts.Virtualization.HyperV;
    using Replay.Common.Contracts.Virtualization.HyperV.Protection;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.HyperV;
    using Replay.Core.Contracts.HyperV.Agents;
    using Replay.Core.Implementation.Agents;
    using Replay.Logging;
    using Replay.Localization.Base.Contracts;
    using WCFClientBase;

    /// <summary>
    /// Helper class for all Hyper-V agent protection logic:
    /// prepare the list of files to protect, compose the request to the Agent
    /// for granular protection (snapshot taking) or pause/resume protection (not taking snapshots).
    /// Incorporates logic for build agent client and protection requests to remote agents for
    /// cluster virtual machine disks (could be placed on remote computers)
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is helper class that works with wide range of types. Every separate method is maintanable.")]
    public class HyperVProtectionHelper : IHyperVProtectionHelper
    {
        /// <summary>
        /// HResult that HandleConnectionError, TransformServiceMethodCallFailedException and
        /// AggregateActionOnRemoteServersException compare against inner exceptions to single out
        /// the could-not-connect case; unchecked is required because the value has its top bit set
        /// and does not fit a signed int otherwise.
        /// </summary>
        private const int CouldNoConnectHResult = unchecked((int)0x80131501);
        /// <summary>
        /// One logger shared by all instances, used by both static and instance helpers.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly Version _minUpdateProtectionAgentVersion = new Version(6, 1, 2, 0);
        /// <summary>
        /// Used to find a registered virtual machine agent by host URI and protected server agents
        /// by host name; the null initializer is always replaced by the constructor.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider = null;
        /// <summary>
        /// Builds agent clients from descriptors when no registered virtual machine agent matches,
        /// and for GetHyperVVirtualMachineAgentClient.
        /// </summary>
        private readonly IAgentClientFactory _agentClientFactory = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="HyperVProtectionHelper"/> class.
        /// </summary>
        /// <param name="agentsProvider">Agents provider instance</param>
        /// <param name="agentClientFactory">Agent client factory</param>
        public HyperVProtectionHelper(IAgentsProvider agentsProvider, IAgentClientFactory agentClientFactory)
        {
            // Neither dependency is checked here, so a null argument only shows up at the first
            // lookup or client creation that uses it.
            _agentsProvider = agentsProvider;
            _agentClientFactory = agentClientFactory;
        }

        /// <summary>
        /// Indicates weather the current virtual machine in the cluster with Files on CSV
        /// </summary>
        /// <param name="protectedVolumes">Protected volumes</param>
        /// <param name="parentHyperVServerAgent">Parent Hyper-V agent</param>
        /// <param name="virtualMachineResourceType">Virtual machine resource type</param>
        /// <returns>True if the VM volumes are on CSV, otherwise - False</returns>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1011:ConsiderPassingBaseTypesAsParameters",
            Justification = "Property is overriden")]
        public static bool IsClusterVirtualMachineWithFilesOnCsv(
            ProtectedVolumesCollection protectedVolumes,
            IHyperVServerAgent parentHyperVServerAgent,
            VirtualMachineResourceType virtualMachineResourceType)
        {
            // The cluster flag and resource type are checked first and short-circuit the rest;
            // only then are the files of all protected volumes merged into one collection, so a
            // single non-CSV file anywhere makes the whole virtual machine count as not on CSV.
            return parentHyperVServerAgent.IsCluster &&
                   virtualMachineResourceType == VirtualMachineResourceType.ClusterVirtualMachine &&
                   AreVolumeFilesOnCsv(
                        new VolumeFilesCollection(
                            protectedVolumes.SelectMany(volume => volume.VolumeFiles)));
        }

        /// <summary>
        /// Indicates weather the protected virtual machine volumes are on CSV
        /// </summary>
        /// <param name="volumeFiles">Collection of volume files</param>
        /// <returns>True if the VM volumes are on CSV, otherwise - False</returns>
        public static bool AreVolumeFilesOnCsv(VolumeFilesCollection volumeFiles)
        {
            // Empty input is treated as not on CSV, although All on an empty sequence would be
            // true; this keeps a virtual machine with no files out of the all-nodes branch of
            // pause and resume.
            if (volumeFiles == null || volumeFiles.Count == 0)
            {
                return false;
            }

            var files = volumeFiles.Select(vf => vf.VirtualDiskPath);
            // Every disk path must be on CSV: with two disks, one on CSV and one on a local
            // volume, the result is false and callers send requests only to the parent server.
            return files.All(path => PathWrapper.IsPathOnCsv(path));
        }

        /// <summary>
        /// Indicates weather the protected virtual machine volumes are in shared folder
        /// </summary>
        /// <param name="volumeFiles">Collection of volume files</param>
        /// <returns>True if the VM volumes are on Shared folder, otherwise - False</returns>
        public static bool AreVolumeFilesOnShare(VolumeFilesCollection volumeFiles)
        {
            // As with the CSV check, null or empty input returns false instead of the vacuous true
            // that All would give.
            if (volumeFiles == null || volumeFiles.Count == 0)
            {
                return false;
            }

            var files = volumeFiles.Select(vf => vf.VirtualDiskPath);
            // True only when every virtual disk path is in a shared folder.
            return files.All(PathWrapper.IsPathInSharedFolder);
        }

        /// <summary>
        /// Create HyperV virtual machine descriptor
        /// </summary>
        /// <param name="virtualMachineSummary">The virtual machine summary</param>
        /// <param name="parentClusterDescriptor">The parent cluster descriptor</param>
        /// <returns>The HyperV virtual machine descriptor</returns>
        public AgentDescriptor CreateHyperVVirtualMachineDescriptor(HyperVVirtualMachineSummary virtualMachineSummary, AgentDescriptor parentClusterDescriptor)
        {
            // The descriptor reuses the parent cluster descriptor's user name, decrypted password
            // and SSH port, and targets the virtual machine's current owner node.
            var vmAgentDescriptor = AgentDescriptor.GetHyperVVirtualMachineDescriptor(parentClusterDescriptor.Credentials.UserName, parentClusterDescriptor.Credentials.PasswordDecrypted, string.Empty, virtualMachineSummary.OwnerNode, parentClusterDescriptor.SshPort, 22u, true);
            // The id and host URI are set after construction; the host URI built from the full
            // path is what FillRemoteAndLocalVolumes later matches through FindByHostUri.
            vmAgentDescriptor.Id = virtualMachineSummary.Id;
            // The Uri constructor throws when FullPath is not an absolute URI.
            vmAgentDescriptor.HostUri = new Uri(virtualMachineSummary.FullPath);
            return vmAgentDescriptor;
        }

        /// <summary>
        /// Create HyperV virtual machine client
        /// </summary>
        /// <param name="virtualMachineSummary">The virtual machine summary</param>
        /// <param name="parentClusterDescriptor">The parent cluster descriptor</param>
        /// <returns>The HyperV virtual machine client</returns>
        public IHyperVVirtualMachineAgentClient GetHyperVVirtualMachineAgentClient(HyperVVirtualMachineSummary virtualMachineSummary, AgentDescriptor parentClusterDescriptor)
        {
            // The descriptor is built fresh on each call, so nothing is cached between calls.
            var vmAgentDescriptor = CreateHyperVVirtualMachineDescriptor(virtualMachineSummary, parentClusterDescriptor);
            // The factory returns a general client; the cast throws InvalidCastException if the
            // descriptor yields any other client type.
            return (IHyperVVirtualMachineAgentClient)_agentClientFactory.Create(vmAgentDescriptor);
        }

        /// <summary>
        /// Pauses protection on the HyperV Server locally or remotely
        /// </summary>
        /// <param name="volumeName">Volume name</param>
        /// <param name="protectionConfiguration">Protection configuration</param>
        /// <param name="resourceType">Virtual machine resource type</param>
        /// <param name="parentServerAgent">The virtual machine parent HyperV server agent</param>
        /// <param name="agentDescriptor">Virtual machine agent descriptor</param>
        /// <returns>Pause protection result</returns>
        public PauseResumeProtectionResult PauseProtection(
            VolumeName volumeName,
            AgentProtectionConfiguration protectionConfiguration,
            VirtualMachineResourceType resourceType,
            IHyperVServerAgent parentServerAgent,
            AgentDescriptor agentDescriptor)
        {
            // A single volume is wrapped in a one-element collection so the single and
            // multi-volume forms share the same pause logic.
            var volumeNameCollection = new VolumeNameCollection { volumeName };
            return PauseProtection(volumeNameCollection, protectionConfiguration, resourceType, parentServerAgent, agentDescriptor);
        }

        /// <summary>
        /// Resumes protection on the HyperV Server locally or remotely
        /// </summary>
        /// <param name="volumeName">Volume name</param>
        /// <param name="protectionConfiguration">Protection configuration</param>
        /// <param name="resourceType">Virtual machine resource type</param>
        /// <param name="parentServerAgent">The virtual machine parent HyperV server agent</param>
        /// <param name="agentDescriptor">Virtual machine agent descriptor</param>
        /// <returns>Resume protection result</returns>
        public PauseResumeProtectionResult ResumeProtection(
            VolumeName volumeName,
            AgentProtectionConfiguration protectionConfiguration,
            VirtualMachineResourceType resourceType,
            IHyperVServerAgent parentServerAgent,
            AgentDescriptor agentDescriptor)
        {
            // Same wrapping as the single-volume pause, delegating to the collection overload of
            // resume.
            var volumeNameCollection = new VolumeNameCollection { volumeName };
            return ResumeProtection(volumeNameCollection, protectionConfiguration, resourceType, parentServerAgent, agentDescriptor);
        }

        /// <summary>
        /// Pauses protection on the HyperV Server locally or remotely
        /// </summary>
        /// <param name="volumeNames">Volume names</param>
        /// <param name="protectionConfiguration">Protection configuration</param>
        /// <param name="resourceType">Virtual machine resource type</param>
        /// <param name="parentServerAgent">The virtual machine parent HyperV server agent</param>
        /// <param name="agentDescriptor">Virtual machine agent descriptor</param>
        /// <returns>Pause protection result</returns>
        public PauseResumeProtectionResult PauseProtection(
            VolumeNameCollection volumeNames,
            AgentProtectionConfiguration protectionConfiguration,
            VirtualMachineResourceType resourceType,
            IHyperVServerAgent parentServerAgent,
            AgentDescriptor agentDescriptor)
        {
            // Collects one ActionOnVolumeResult per volume; because the first entry for a volume
            // wins, outcomes recorded by the remote pass below take precedence over the local pass
            // at the end.
            var pauseResult = new PauseResumeProtectionResult();
            VolumeNameCollection localMetadataVolumes;
            List<HyperVDeviceAsVolume> remoteVolumes;
            // Requested names are matched against the virtual machine's metadata; a name missing
            // from the metadata ends up in neither list and gets no result entry.
            this.FillRemoteAndLocalVolumes(volumeNames, agentDescriptor, out localMetadataVolumes, out remoteVolumes);
            // Remote disks are paused first on their owner hosts, and their per-volume outcomes,
            // including exceptions and warning agent ids, go into pauseResult.
            this.DoForRemoteServers(ProtectionAction.PauseProtection, remoteVolumes, protectionConfiguration, resourceType, parentServerAgent, agentDescriptor, pauseResult);
            // May first protect configured volumes whose VolumeFiles are still null, then returns
            // the distinct files of the requested local volumes.
            var requestedVolumes = this.GetVolumeFiles(localMetadataVolumes, protectionConfiguration, parentServerAgent, resourceType, agentDescriptor, pauseResult);

            // Physical computers and cluster virtual machines whose files are not all on CSV are
            // paused only through the parent server; an empty file set also lands here because the
            // CSV check is false for it. Any other case, including a cluster virtual machine fully
            // on CSV, goes to every active node.
            if (resourceType == VirtualMachineResourceType.PhysicalComputer ||
                (resourceType == VirtualMachineResourceType.ClusterVirtualMachine &&
                 !AreVolumeFilesOnCsv(requestedVolumes)))
            {
                // Errors from the parent call are not caught here, so they leave the method before
                // any local result is recorded.
                var parentHyperVServerAgentClient = (IHyperVServerAgentClient)parentServerAgent.GetAgentClient();
                parentHyperVServerAgentClient.PauseProtection(requestedVolumes);
            }
            //// Cluster virtual machine with CSV on CSV storage
            else
            {
                // Every active cluster node receives the same file list so the files are paused on
                // whichever node accesses the CSV; this branch needs ClusterAgent to be set on the
                // parent.
                var nodes = parentServerAgent.ClusterAgent.ActiveClusterNodes;
                foreach (var hyperVServerAgent in nodes)
                {
                    // Cast with as, so a node whose client is another type gives null and the call
                    // below throws a non-client exception that is not caught.
                    var hyperVServerAgentClient = hyperVServerAgent.GetAgentClient() as IHyperVServerAgentClient;
                    try
                    {
                        // ClientServerErrorException from one node does not stop the loop unless
                        // HandleConnectionError rethrows it.
                        hyperVServerAgentClient.PauseProtection(requestedVolumes);
                    }
                    catch (ClientServerErrorException ex)
                    {
                        // Unreachable nodes and nodes with a stopped cluster service are logged
                        // and skipped; a reachable host with a socket failure throws
                        // AgentConnectionException and aborts the remaining nodes; any other error
                        // is rethrown.
                        HandleConnectionError(ex, hyperVServerAgent.HostName);
                    }
                }
            }

            // Local volumes are recorded without an exception; names already recorded by the
            // remote pass are skipped.
            FillPauseResumeProtectionResult(pauseResult, localMetadataVolumes);
            return pauseResult;
        }

        /// <summary>
        /// Resumes protection on the HyperV Server locally or remotely
        /// </summary>
        /// <param name="volumeNames">Volume names</param>
        /// <param name="protectionConfiguration">Protection configuration</param>
        /// <param name="resourceType">Virtual machine resource type</param>
        /// <param name="parentServerAgent">The virtual machine parent HyperV server agent</param>
        /// <param name="agentDescriptor">Virtual machine agent descriptor</param>
        /// <returns>Resume protection result</returns>
        public PauseResumeProtectionResult ResumeProtection(
            VolumeNameCollection volumeNames,
            AgentProtectionConfiguration protectionConfiguration,
            VirtualMachineResourceType resourceType,
            IHyperVServerAgent parentServerAgent,
            AgentDescriptor agentDescriptor)
        {
            // Mirrors PauseProtection step for step, calling ResumeProtection on the same targets
            // with the same first-entry-wins result rule.
            var resumeResult = new PauseResumeProtectionResult();
            VolumeNameCollection localMetadataVolumes;
            List<HyperVDeviceAsVolume> remoteVolumes;
            // Same local and remote split as pause, driven by the virtual machine's metadata.
            this.FillRemoteAndLocalVolumes(volumeNames, agentDescriptor, out localMetadataVolumes, out remoteVolumes);
            this.DoForRemoteServers(ProtectionAction.ResumeProtection, remoteVolumes, protectionConfiguration, resourceType, parentServerAgent, agentDescriptor, resumeResult);
            var requestedVolumes = this.GetVolumeFiles(localMetadataVolumes, protectionConfiguration, parentServerAgent, resourceType, agentDescriptor, resumeResult);

            // Same routing rule as pause: parent only for physical computers and non-CSV cluster
            // virtual machines, every active node otherwise.
            if (resourceType == VirtualMachineResourceType.PhysicalComputer ||
                (resourceType == VirtualMachineResourceType.ClusterVirtualMachine &&
                 !AreVolumeFilesOnCsv(requestedVolumes)))
            {
                var parentHyperVServerAgentClient = (IHyperVServerAgentClient)parentServerAgent.GetAgentClient();
                parentHyperVServerAgentClient.ResumeProtection(requestedVolumes);
            }
            else //// Cluster virtual machine with CSV on CSV storage
            {
                // Every active node is asked to resume so that the CSV files are resumed wherever
                // they are accessed.
                var nodes = parentServerAgent.ClusterAgent.ActiveClusterNodes;
                foreach (var hyperVServerAgent in nodes)
                {
                    var hyperVServerAgentClient = hyperVServerAgent.GetAgentClient() as IHyperVServerAgentClient;
                    try
                    {
                        hyperVServerAgentClient.ResumeProtection(requestedVolumes);
                    }
                    catch (ClientServerErrorException ex)
                    {
                        // Connection errors follow the same skip, wrap or rethrow rules as during
                        // pause.
                        HandleConnectionError(ex, hyperVServerAgent.HostName);
                    }
                }
            }

            // Volumes already recorded by the remote pass keep their first result.
            FillPauseResumeProtectionResult(resumeResult, localMetadataVolumes);
            return resumeResult;
        }

        /// <summary>
        /// Protects the specified volumes on the specified Hyper-V server.
        /// </summary>
        /// <param name="volumesToProtect">Volumes to protect</param>
        /// <param name="parentServerAgent">The HyperV server agent</param>
        /// <param name="protectionConfiguration">Protection configuration</param>
        /// <param name="virtualMachineId">The virtual machine id</param>
        /// <param name="resourceType">Virtual machine resource type</param>
        /// <param name="agentDescriptor">Virtual machine agent descriptor</param>
        /// <param name="pauseResumeProtectionResult">Pause/Resume operation result if it is being
        /// performed during Virtual Machine Metadata Refresh</param>
        public void ProtectVolumes(
            VolumeNameCollection volumesToProtect,
            IHyperVServerAgent parentServerAgent,
            AgentProtectionConfiguration protectionConfiguration,
            Guid virtualMachineId,
            VirtualMachineResourceType resourceType,
            AgentDescriptor agentDescriptor,
            PauseResumeProtectionResult pauseResumeProtectionResult = null)
        {
            // With no parent agent nothing is protected and the optional result is left untouched.
            if (parentServerAgent == null)
            {
                return;
            }

            VolumeNameCollection localMetadataVolumes;
            List<HyperVDeviceAsVolume> remoteVolumes;
            // Splits the requested volumes into local names and remote device volumes from the
            // virtual machine's metadata.
            this.FillRemoteAndLocalVolumes(volumesToProtect, agentDescriptor, out localMetadataVolumes, out remoteVolumes);

            //// Protect local volumes
            if (!localMetadataVolumes.IsNullOrEmpty())
            {
                //// parent server agent is the one we are calling the protect on
                var parentHyperVServerAgentClient = (IHyperVServerAgentClient)parentServerAgent.GetAgentClient();
                // Sends one protection request for all local volumes and copies the returned file
                // info into the matching configuration volumes.
                var updatedProtectedVolumeFiles = ProtectVirtualMachineVolumes(localMetadataVolumes, parentHyperVServerAgentClient, virtualMachineId, protectionConfiguration);

                // Only cluster virtual machines with all files on CSV need the other nodes to
                // protect the same files; isInitialProtect true makes every node use ProtectFile
                // regardless of agent version.
                if (IsClusterVirtualMachineWithFilesOnCsv(updatedProtectedVolumeFiles, parentServerAgent, resourceType))
                {
                    this.RefreshProtectedFilesMappingForClusterNodes(updatedProtectedVolumeFiles, parentServerAgent.ClusterAgent.ActiveClusterNodes, parentServerAgent.Id, true);
                }
            }

            //// Protect remote volumes
            if (!remoteVolumes.IsNullOrEmpty())
            {
                // Remote disks are protected on their owner hosts; failures are written into
                // pauseResumeProtectionResult only when the caller passed one.
                this.ProtectRemoteLocatedDisks(remoteVolumes, protectionConfiguration, pauseResumeProtectionResult);
            }
        }

        /// <summary>
        /// Updates the protected files.
        /// </summary>
        /// <param name="snapshotSetIds">The snapshot set ids.</param>
        /// <param name="agentVolumes">The agent volumes.</param>
        /// <param name="parentServerAgent">The parent server agent.</param>
        /// <param name="resourceType">The virtual machine resource type</param>
        /// <param name="metadata">The agent metadata.</param>
        /// <param name="agentDescriptor">Virtual machine agent descriptor</param>
        public void UpdateProtectedFiles(
            IEnumerable<Guid> snapshotSetIds,
            AgentVolumeCollection agentVolumes,
            IHyperVServerAgent parentServerAgent,
            VirtualMachineResourceType resourceType,
            AgentMetadata metadata,
            AgentDescriptor agentDescriptor)
        {
            // Each snapshot set is handled in full, and agentVolumes is updated at the end of
            // every pass, so a later snapshot set merges against the files written by the previous
            // one.
            foreach (Guid snapshotSetId in snapshotSetIds)
            {
                VolumeNameCollection localMetadataVolumes;
                List<HyperVDeviceAsVolume> remoteVolumes;
                this.FillRemoteAndLocalVolumes(agentVolumes.AsVolumeNames(), agentDescriptor, out localMetadataVolumes, out remoteVolumes);
                // Starts empty so that a virtual machine with only remote volumes still gets a
                // collection for the remote refresh to fill.
                ProtectedVolumesCollection updatedProtectedVolumeFiles = new ProtectedVolumesCollection();
                var nodeAgentClient = (IHyperVServerAgentClient)parentServerAgent.GetAgentClient();

                if (!localMetadataVolumes.IsNullOrEmpty())
                {
                    // The request is keyed by the virtual machine agent's id from the descriptor.
                    var request = new VolumesProtectionRequest(localMetadataVolumes, agentDescriptor.Id);

                    // The parent returns refreshed file info for this snapshot set; it replaces
                    // the empty collection above.
                    updatedProtectedVolumeFiles = nodeAgentClient.UpdateProtectedVolumeFiles(snapshotSetId, request);

                    if (IsClusterVirtualMachineWithFilesOnCsv(updatedProtectedVolumeFiles, parentServerAgent, resourceType))
                    {
                        // isInitialProtect false lets nodes with new enough agents use
                        // UpdateProtectedFile instead of ProtectFile.
                        this.RefreshProtectedFilesMappingForClusterNodes(updatedProtectedVolumeFiles, parentServerAgent.ClusterAgent.ActiveClusterNodes, parentServerAgent.Id, false);
                    }
                }

                if (!remoteVolumes.IsNullOrEmpty())
                {
                    // Remote volume files are appended into the same collection that local results
                    // went into, so UpdateAgentVolumes sees both.
                    this.RefreshProtectedFilesMappingForRemoteVolumes(remoteVolumes, nodeAgentClient, updatedProtectedVolumeFiles, snapshotSetId);
                }

                // Merges the refreshed files into agentVolumes, keeping old per-node and per-host
                // ids that the refresh did not return.
                UpdateAgentVolumes(agentVolumes, metadata, agentDescriptor, updatedProtectedVolumeFiles);
            }
        }

        /// <summary>
        /// Creates Volumes unprotect request
        /// </summary>
        /// <param name="agentVolumes">Agent volumes</param>
        /// <param name="virtualMachineId">The virtual machine id</param>
        /// <returns>Volumes unprotect request</returns>
        public VolumesUnprotectRequest CreateVolumesUnprotectRequest(IEnumerable<AgentVolume> agentVolumes, Guid virtualMachineId)
        {
            // Volumes are keyed by GuidName; when two protection groups both hold volume X, only
            // the first X's files go into the request and the second only produces a warning.
            var unprotectRequest = new VolumesUnprotectRequest();
            unprotectRequest.VirtualMachineId = virtualMachineId;
            foreach (var volume in agentVolumes)
            {
                // The assertion only fires in debug builds; release builds rely on the duplicate
                // check below.
                Debug.Assert(!unprotectRequest.Volumes.ContainsKey(volume.GuidName), "Oops! It looks like wrong data has been received from the Agent.");
                if (!unprotectRequest.Volumes.ContainsKey(volume.GuidName))
                {
                    unprotectRequest.Volumes.Add(volume.GuidName, volume.VolumeFiles);
                }
                else
                {
                    _logger.Warn("There is a duplicate volume '{0}' in the one or many protection group(s)", volume.GuidName);
                }
            }

            return unprotectRequest;
        }

        /// <summary>
        /// Try to unprotect virtual machine volumes
        /// </summary>
        /// <param name="hyperVServerAgent">Hyper-V server agent</param>
        /// <param name="unprotectRequest">Unprotect request</param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "By design")]
        public void TryUnprotectVirtualMachineVolumes(IHyperVServerAgent hyperVServerAgent, VolumesUnprotectRequest unprotectRequest)
        {
            // Any failure, including one from obtaining the client, is logged with the virtual
            // machine id and swallowed, so callers can keep unprotecting other servers.
            try
            {
                // Cast with as; a client that does not implement IFileProtectionClient makes the
                // next call fail, which the catch below logs.
                var fileProtectionClient = hyperVServerAgent.GetAgentClient() as IFileProtectionClient;
                fileProtectionClient.UnprotectVirtualMachineVolumes(unprotectRequest);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to unprotect virtual machine volumes for virtual machine with id '{0}'", unprotectRequest.VirtualMachineId);
            }
        }

        /// <summary>
        /// Sets protection configuration for the remote located devices (Virtual disk placed on PassThrough or Virtual FC disk)
        /// </summary>
        /// <param name="devices">The devices</param>
        /// <param name="protectionConfiguration">The protection configuration</param>
        /// <param name="client">The file protection client</param>
        /// <param name="agentId">The agent id</param>
        public static void SetProtectionConfigurationForRemoteLocatedDisks(IEnumerable<HyperVDeviceAsVolume> devices, AgentProtectionConfiguration protectionConfiguration, IFileProtectionClient client, Guid agentId)
        {
            // Each device's disk file is protected on the host behind the given client, and the
            // returned id is merged into the configuration volume with the same GuidName.
            foreach (var uncDevice in devices)
            {
                var fileIdInfo = client.ProtectFile(uncDevice.VirtualDiskPath);
                var protectedFile = new ProtectedFile(uncDevice.VirtualDiskPath, fileIdInfo, agentId, uncDevice.IsShared);
                // Searches every protection group and takes the first volume with a matching
                // GuidName.
                var volumeConfig = protectionConfiguration.ProtectionGroups.SelectMany(x => x.VolumeNames).FirstOrDefault(x => x.GuidName == uncDevice.Name.GuidName);
                // A device with no matching configuration volume is still protected on the host,
                // but its file id is not stored anywhere.
                if (volumeConfig != null)
                {
                    // A null VolumeFiles collection is created here so the first host's file can
                    // be added.
                    if (volumeConfig.VolumeFiles == null)
                    {
                        volumeConfig.VolumeFiles = new VolumeFilesCollection();
                    }

                    // Paths are compared case-insensitively; when host A has already added a path,
                    // host B's id is only added to that file's FileToHostMapping, so one file
                    // entry per path carries the ids of every owner host.
                    var existingFile = volumeConfig.VolumeFiles.FirstOrDefault(x => string.Equals(x.VirtualDiskPath, protectedFile.VirtualDiskPath, StringComparison.OrdinalIgnoreCase));
                    if (existingFile != null)
                    {
                        existingFile.FileToHostMapping.AddHyperVServerFileIdInfo(agentId, fileIdInfo);
                    }
                    else
                    {
                        volumeConfig.VolumeFiles.Add(protectedFile);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each agent volume's files with the refreshed ones while carrying over node and
        /// host ids that the refresh did not return.
        /// </summary>
        private static void UpdateAgentVolumes(AgentVolumeCollection agentVolumes, AgentMetadata metadata, AgentDescriptor agentDescriptor, ProtectedVolumesCollection updatedProtectedVolumeFiles)
        {
            foreach (var agentVolume in agentVolumes)
            {
                // Volumes no longer present in the agent metadata are skipped with a warning and
                // keep their previous files.
                if (metadata.Volumes.All(v => v.Name.GuidName != agentVolume.GuidName))
                {
                    _logger.Warn("Unable to update protected files for the '{0}' volume because volume {1} is missing", agentDescriptor.DisplayName, agentVolume.DisplayName);
                    continue;
                }

                // SingleOrDefault throws if two refreshed volumes share the same GuidName.
                var protectedVolume = updatedProtectedVolumeFiles.SingleOrDefault(
                    volume => volume.VolumeGuidName == agentVolume.GuidName);
                if (protectedVolume != null)
                {
                    Debug.Assert(agentVolume.VolumeFiles != null, "Previously protected volume files expected not to be null, this will trigger unexpected base.");

                    // Old files are kept aside before replacement so their ids can be merged back
                    // below.
                    var volumeFiles = agentVolume.VolumeFiles ?? new VolumeFilesCollection();

                    // The refreshed collection becomes the volume's files; the loop below adds
                    // back ids missing from it.
                    agentVolume.VolumeFiles = protectedVolume.VolumeFiles;

                    foreach (var volumeFile in agentVolume.VolumeFiles)
                    {
                        // Old and new files are matched by path case-insensitively; a new file
                        // with no old counterpart is kept exactly as returned.
                        var oldInfo = volumeFiles.SingleOrDefault(
                            x => string.Equals(
                                x.VirtualDiskPath,
                                volumeFile.VirtualDiskPath,
                                StringComparison.OrdinalIgnoreCase));

                        if (oldInfo == null)
                        {
                            continue;
                        }

                        // Cluster node ids present only in the old file are re-added: old nodes N1
                        // and N2 with a refresh that returned only N1 leave N2 with its previous
                        // id.
                        if (oldInfo.ClusterRepresentation != null && volumeFile.ClusterRepresentation != null)
                        {
                            foreach (var oldNodeFileInfo in oldInfo.ClusterRepresentation)
                            {
                                var currentNodeFileInfo = volumeFile.ClusterRepresentation.SingleOrDefault(
                                    node => node.NodeId == oldNodeFileInfo.NodeId);
                                if (currentNodeFileInfo == null)
                                {
                                    volumeFile.ClusterRepresentation.AddClusterNodesFileIdInfo(oldNodeFileInfo.NodeId, oldNodeFileInfo.NodeProtectedFileId);
                                }
                            }
                        }

                        // The same carry-over for host ids: any agent id missing from the
                        // refreshed mapping keeps its old protected file id and logs a warning.
                        foreach (var oldNodeFileInfo in oldInfo.FileToHostMapping)
                        {
                            // Created lazily, and only when the old file has at least one host
                            // entry to carry over.
                            if (volumeFile.FileToHostMapping == null)
                            {
                                volumeFile.FileToHostMapping = new HyperVServerFileIdInfoCollection();
                            }

                            var currentNodeFileInfo = volumeFile.FileToHostMapping.SingleOrDefault(
                                node => node.AgentId == oldNodeFileInfo.AgentId);
                            if (currentNodeFileInfo == null)
                            {
                                _logger.Warn("Volume files for agent with id '{0}' are missing in updated protected files. Previous volume files will not be overridden", oldNodeFileInfo.AgentId);
                                volumeFile.FileToHostMapping.AddHyperVServerFileIdInfo(oldNodeFileInfo.AgentId, oldNodeFileInfo.ProtectedFileId);
                            }
                        }
                    }
                }
                else
                {
                    // No refreshed entry for this volume: the error is logged and the volume keeps
                    // its old files.
                    _logger.Error("Unable to get volume files for protected virtual machine volume {0}", agentVolume.DisplayName);
                    Debug.Assert(protectedVolume != null, "Unable to get volume files for protected virtual machine volume. Looks like update issue, or registry settings error!");
                }
            }
        }

        private static ProtectedVolumesCollection ProtectVirtualMachineVolumes(VolumeNameCollection volumesToProtect, IHyperVServerAgentClient hyperVServerAgentClient, Guid virtualMachineId, AgentProtectionConfiguration protectionConfiguration)
        {
            // Callers only get here with a non-empty local volume list.
            Debug.Assert(volumesToProtect.Count > 0, "There must be some volumes to protect.");

            // The request carries the virtual machine id so the server associates the protected
            // files with it.
            var request = new VolumesProtectionRequest(volumesToProtect, virtualMachineId);
            var updatedProtectedVolumeFiles = hyperVServerAgentClient.ProtectVirtualMachineVolumes(request);

            foreach (var volume in updatedProtectedVolumeFiles)
            {
                // Returned files are written into the matching configuration volume from any
                // protection group; volumes not found in any group are ignored.
                var volumeConfig = protectionConfiguration.ProtectionGroups.SelectMany(x => x.VolumeNames).FirstOrDefault(x => x.GuidName == volume.VolumeGuidName);
                if (volumeConfig != null)
                {
                    volumeConfig.VolumeFiles = volume.VolumeFiles;
                }
            }

            // The same returned collection is used by callers for the CSV check and the cluster
            // node refresh.
            return updatedProtectedVolumeFiles;
        }

        private void RefreshProtectedFilesMappingForClusterNodes(ProtectedVolumesCollection protectedVolumes, IEnumerable<IHyperVServerAgent> serverAgentsForAllNodes, Guid parentAgentId, bool isInitialProtect)
        {
            // Each node's cached metadata is required because its agent version decides between
            // protect and update calls.
            foreach (var hyperVServerAgent in serverAgentsForAllNodes)
            {
                var metadata = hyperVServerAgent.GetCachedMetadata(true);
                // A forced metadata refresh is attempted only when the host answers the network
                // check; unreachable nodes are skipped with a warning.
                if (metadata == null && NetworkHelper.CheckIfHostIsAccessible(hyperVServerAgent.HostName))
                {
                    hyperVServerAgent.ForceMetadataCacheUpdate();
                    metadata = hyperVServerAgent.GetCachedMetadata(true);
                }

                if (metadata == null)
                {
                    _logger.Warn("Host {0} is not accessible. Skipping refreshing protected files mapping for it.", hyperVServerAgent.HostName);
                    continue;
                }

                // Files are grouped by path across all volumes so each distinct disk is sent once
                // per node; if the same path appears under two volumes, one call's id is written
                // into both entries. The deferred query is evaluated again for each node.
                var files =
                    from volume in protectedVolumes
                    from file in volume.VolumeFiles
                    group file by file.VirtualDiskPath into g
                    select g;

                // Nodes other than the parent are asked to protect or update the files themselves.
                if (hyperVServerAgent.Id != parentAgentId)
                {
                    var nodeAgentClient = (IHyperVServerAgentClient)hyperVServerAgent.GetAgentClient();
                    foreach (var group in files)
                    {
                        this.TryFileGroupProtection(group, metadata.Version, nodeAgentClient, hyperVServerAgent, isInitialProtect);
                    }
                }
                else
                {
                    // The parent already protected the files in the original request, so its id is
                    // taken from that result instead of making another call.
                    foreach (var group in files)
                    {
                        // Files in a group share a path, so the first file's id stands for the
                        // whole group.
                        var firstFile = group.First();
                        group.ForEach(
                            protectedFile =>
                            {
                                // The id is recorded only when both the cluster representation and
                                // the parent's id are present.
                                if (protectedFile.ClusterRepresentation != null && firstFile.FileIdInfo != null)
                                {
                                    protectedFile.ClusterRepresentation.AddClusterNodesFileIdInfo(hyperVServerAgent.Id, firstFile.FileIdInfo);
                                }
                            });
                    }
                }
            }
        }

        private void TryFileGroupProtection(IGrouping<string, ProtectedFile> group, Version agentVersion, IHyperVServerAgentClient nodeAgentClient, IHyperVServerAgent serverAgent, bool initialProtect)
        {
            // Checked against the node's metadata version, not the parent's.
            var clusterUpdateProtection = agentVersion >= _minUpdateProtectionAgentVersion;
            try
            {
                var firstFile = group.First();
                // Initial protection always uses ProtectFile; a refresh uses UpdateProtectedFile
                // only when the agent is at least the minimum version, and ProtectFile otherwise.
                var fileId = !initialProtect && clusterUpdateProtection
                               ? nodeAgentClient.UpdateProtectedFile(firstFile.VirtualDiskPath)
                               : nodeAgentClient.ProtectFile(firstFile.VirtualDiskPath);

                // The node's id goes into the host mapping of every file in the group that has
                // one; files with a null mapping are skipped.
                group.ForEach(
                    protectedFile =>
                    {
                        if (protectedFile.FileToHostMapping != null)
                        {
                            protectedFile.FileToHostMapping.AddHyperVServerFileIdInfo(
                                serverAgent.Id, fileId);
                        }
                    });

                // The same id is also recorded per cluster node, again skipping files without a
                // cluster representation.
                group.ForEach(
                    protectedFile =>
                    {
                        if (protectedFile.ClusterRepresentation != null)
                        {
                            protectedFile.ClusterRepresentation.AddClusterNodesFileIdInfo(
                                serverAgent.Id, fileId);
                        }
                    });
            }
            catch (ClientServerErrorException ex)
            {
                // A connection failure on one node is logged and skipped unless
                // HandleConnectionError decides to throw.
                HandleConnectionError(ex, serverAgent.HostName);
            }
        }

        private void RefreshProtectedFilesMappingForRemoteVolumes(List<HyperVDeviceAsVolume> remoteVolumes, IHyperVServerAgentClient parentAgentClient, ProtectedVolumesCollection protectedVolumes, Guid snapshotSetId)
        {
            // Remote volumes sharing the same owner host list are refreshed together.
            var devicesGroupedByPossibleOWnerHosts =
                remoteVolumes.GroupBy(volume => volume.PossibleOwnerHosts);
            foreach (var deviceGroup in devicesGroupedByPossibleOWnerHosts)
            {
                // Owner host names are resolved to protected agents; hosts without one are
                // dropped.
                var remoteServerAgents =
                    deviceGroup.Key.Select(x => this._agentsProvider.ProtectedAgents.FindByHostName(x)).Where(x => x != null).ToList();
                // After the null filter this is true only for an empty list, so groups with no
                // protected owner host are skipped and their volumes get no refreshed files.
                if (remoteServerAgents.All(x => x == null))
                {
                    continue;
                }

                // New protected volumes are added directly into the caller's collection.
                FillProtectedVolumes(protectedVolumes, remoteServerAgents, deviceGroup.ToList(), parentAgentClient, snapshotSetId);
            }
        }

        private static void FillProtectedVolumes(ProtectedVolumesCollection protectedVolumes, IList<IProtectedAgent> remoteServerAgents, IList<HyperVDeviceAsVolume> remoteServerVolumes, IHyperVServerAgentClient parentAgentClient, Guid snapshotSetId)
        {
            // One client per protected owner host, created once and reused for every disk path of
            // every volume.
            var fileProtectionClients = remoteServerAgents.Select(x => new { Client = x.GetAgentClient() as IFileProtectionClient, Agent = x }).ToList();

            foreach (var volume in remoteServerVolumes)
            {
                List<AgentVolume> agentVolumes = new List<AgentVolume>();
                // The parent server reports which disk paths belong to this volume in the given
                // snapshot set.
                IEnumerable<string> virtualDiskPathsPerVolume = parentAgentClient.GetVirtualDiskPaths(snapshotSetId, volume.Name.GuidName);
                foreach (var vdPath in virtualDiskPathsPerVolume)
                {
                    // Counts down per path as hosts fail; with two hosts both unable to connect,
                    // the second failure brings the count to zero and HandleConnectionError may
                    // rethrow instead of only logging.
                    int originalClientCount = fileProtectionClients.Count;
                    foreach (var fileProtectionClient in fileProtectionClients)
                    {
                        FileIdInfo fileId;
                        try
                        {
                            // Every owner host is asked to update the same path, giving one file
                            // id per host.
                            fileId = fileProtectionClient.Client.UpdateProtectedFile(vdPath);
                        }
                        catch (ClientServerErrorException ex)
                        {
                            originalClientCount--;
                            HandleConnectionError(ex, fileProtectionClient.Agent.DisplayName, originalClientCount <= 0);
                            continue;
                        }

                        var protectedFile = new ProtectedFile(vdPath, fileId, fileProtectionClient.Agent.Id, volume.IsShared);
                        // One AgentVolume per device volume is created on the first successful
                        // file and added to protectedVolumes at that moment; if every host fails
                        // for every path, the volume gets no entry.
                        var agentVolume = agentVolumes.FirstOrDefault(volumeName => volumeName == volume.Name);
                        if (agentVolume == null)
                        {
                            agentVolume = new AgentVolume(volume.Name) { VolumeFiles = new VolumeFilesCollection() };
                            agentVolumes.Add(agentVolume);
                            protectedVolumes.Add(new ProtectedVirtualMachineVolume(agentVolume.GuidName, agentVolume.VolumeFiles));
                        }

                        // A path already added by another host only gains this host's id in its
                        // FileToHostMapping.
                        var existingFile = agentVolume.VolumeFiles.FirstOrDefault(
                            x =>
                            string.Equals(
                                x.VirtualDiskPath,
                                protectedFile.VirtualDiskPath,
                                StringComparison.OrdinalIgnoreCase));
                        if (existingFile != null)
                        {
                            existingFile.FileToHostMapping.AddHyperVServerFileIdInfo(
                                fileProtectionClient.Agent.Id, fileId);
                        }
                        else
                        {
                            agentVolume.VolumeFiles.Add(protectedFile);
                        }
                    } //// cycle fileProtectionClients
                } //// cycle virtualDiskPathsForVolume
            }
        }

        private VolumeFilesCollection GetVolumeFiles(VolumeNameCollection volumeNames, AgentProtectionConfiguration protectionConfiguration, IHyperVServerAgent parentServerAgent, VirtualMachineResourceType resourceType, AgentDescriptor agentDescriptor, PauseResumeProtectionResult pauseResumeProtectionResult)
        {
            // Prepare local volume files here as ProtectionManager.ProtectAndGetGroupsMetadata() called
            // AgentProtectionConfiguration.GetUnprotectedVolumes() already that collected non-protected volume names,
            // and that files are placed to VolumeFiles.
            this.ProtectVolumeFilesIfNeeded(protectionConfiguration, parentServerAgent, resourceType, agentDescriptor, pauseResumeProtectionResult);

            var agentVolumes = protectionConfiguration.ProtectionGroups.SelectMany(pg => pg.VolumeNames).ToArray();
            // The assertion loop only runs with a debugger attached.
            if (Debugger.IsAttached)
            {
                foreach (AgentVolume agentVolume in agentVolumes)
                {
                    Debug.Assert(agentVolume.VolumeFiles != null, "VolumeFiles collection must be setted");
                }
            }

            // Requested volumes are matched to configuration volumes by GuidName.
            IEnumerable<string> requestedGuids = volumeNames.Select(v => v.GuidName);

            // With requested volume A holding files f1 and f2 and unrequested B holding f3, the
            // result is f1 and f2; Distinct drops repeats by ProtectedFile equality.
            var requestedVolumes = agentVolumes.Where(v => requestedGuids.Contains(v.GuidName)).SelectMany(v => v.VolumeFiles).Distinct();

            return new VolumeFilesCollection(requestedVolumes);
        }

        private void ProtectVolumeFilesIfNeeded(AgentProtectionConfiguration protectionConfiguration, IHyperVServerAgent parentServerAgent, VirtualMachineResourceType resourceType, AgentDescriptor agentDescriptor, PauseResumeProtectionResult pauseResumeProtectionResult)
        {
            var agentProtectionGroups = protectionConfiguration.ProtectionGroups;
            var allAgentVolumesWithoutPreviouslyProtectedVolumes =
                agentProtectionGroups.SelectMany(x => x.VolumeNames).Where(x => x.VolumeFiles == null).ToArray();
            if (allAgentVolumesWithoutPreviouslyProtectedVolumes.Any())
            {
                var volumesToProtect = new AgentVolumeCollection(allAgentVolumesWithoutPreviouslyProtectedVolumes).AsVolumeNames();
                // The agent descriptor's id is used as the virtual machine id for the protection
                // request.
                ProtectVolumes(volumesToProtect, parentServerAgent, protectionConfiguration, agentDescriptor.Id, resourceType, agentDescriptor, pauseResumeProtectionResult);
            }
        }

        private void ProtectRemoteLocatedDisks(IList<HyperVDeviceAsVolume> metadataVolumes, AgentProtectionConfiguration protectionConfiguration, PauseResumeProtectionResult pauseResumeProtectionResult)
        {
            // Devices sharing the same owner host list are protected together.
            var devicesGroupedByPossibleOWnerHosts =
                metadataVolumes.GroupBy(x => x.PossibleOwnerHosts);
            foreach (var deviceGroup in devicesGroupedByPossibleOWnerHosts)
            {
                // Success means every owner host resolved to a protected agent.
                if (this.TrySetProtectionConfigurationForRemoteLocatedDisks(deviceGroup.ToList(), protectionConfiguration))
                {
                    continue;
                }

                // Failures are only recorded when a result object was passed, which happens during
                // pause, resume and metadata refresh.
                if (pauseResumeProtectionResult != null)
                {
                    // Every volume of the group gets the same not-protected error naming all of
                    // its owner hosts.
                    var operationException = ComposeAgentNotProtectedException(string.Join(", ", deviceGroup.Key));
                    FillPauseResumeProtectionResult(pauseResumeProtectionResult, new VolumeNameCollection(deviceGroup.Select(volume => volume.Name)), operationException);
                }
            }
        }

        private bool TrySetProtectionConfigurationForRemoteLocatedDisks(IList<HyperVDeviceAsVolume> devices, AgentProtectionConfiguration protectionConfiguration)
        {
            // Stays true unless an owner host has no protected agent; with host A protected and B
            // not, A is still configured but the method returns false.
            var result = true;
            // The first device's owner hosts stand for the whole group, since grouping was by that
            // list.
            foreach (var hostName in devices.First().PossibleOwnerHosts)
            {
                var protectedServerAgent = this._agentsProvider.ProtectedAgents.FindByHostName(hostName);
                if (protectedServerAgent == null)
                {
                    result = false;
                    continue;
                }

                var remoteVolumesUpdateClient = protectedServerAgent.GetAgentClient() as IFileProtectionClient;
                SetProtectionConfigurationForRemoteLocatedDisks(devices, protectionConfiguration, remoteVolumesUpdateClient, protectedServerAgent.Id);
            }

            return result;
        }

        private static void HandleConnectionError(Exception ex, string hostName, bool throwOnConnectionError = false)
        {
            // Three cases: the could-not-connect HResult, a stopped cluster service, or anything
            // else, which is rethrown.
            if (ex.InnerException.HResult == CouldNoConnectHResult)
            {
                // A socket failure against a host that still answers the network check is reported
                // as the agent service not running and always throws.
                if (ex.GetBaseException() is System.Net.Sockets.SocketException && NetworkHelper.CheckIfHostIsAccessible(hostName))
                {
                    _logger.ErrorException(ex, "Cannot connect to the '{0}' Agent. Please check Agent service state", hostName);
                    throw new AgentConnectionException(
                        SafeFormatter.Format(
                            AgentsLocalization.Culture,
                            AgentsLocalization.AgentServiceIsNotRunningErrorMessage,
                            WhiteLabelStrings.AgentProductName),
                        ex);
                }

                // An unreachable host is only logged as a warning unless the caller asked for a
                // throw.
                _logger.WarnException(ex, "Cannot connect to the '{0}' Node", hostName);

                if (throwOnConnectionError)
                {
                    throw ex;
                }
            }
            else if (ex.InnerException is ClusterServiceIsNotRunningException)
            {
                // A stopped cluster service on a node is logged and never thrown.
                _logger.WarnException(ex, "The cluster service is not running on the '{0}' node.", hostName);
            }
            else
            {
                throw ex;
            }
        }

        private void FillRemoteAndLocalVolumes(VolumeNameCollection volumeNames, AgentDescriptor agentDescriptor, out VolumeNameCollection localVolumeName, out List<HyperVDeviceAsVolume> remoteVolumes)
        {
            IEnumerable<HyperVDeviceAsVolume> metadataVolumes;
            // A registered virtual machine agent is looked up by host URI; its cached metadata is
            // used when available.
            var hyperVAgent = _agentsProvider.HyperVVirtualMachineAgents.FindByHostUri(agentDescriptor.HostUri);
            if (hyperVAgent != null)
            {
                var hyperVAgentMetadata = hyperVAgent.GetCachedMetadata(true);

                // Missing metadata or volumes force one cache refresh before reading again.
                if (hyperVAgentMetadata == null || hyperVAgentMetadata.Volumes == null)
                {
                    _logger.Debug("Metadata or volumes are empty for {0}. Forcing refresh.", agentDescriptor.HostUri);
                    hyperVAgent.ForceMetadataCacheUpdate();
                    hyperVAgentMetadata = hyperVAgent.GetCachedMetadata(true);
                }

                // Only HyperVDeviceAsVolume entries take part in the split; other volume types are
                // ignored.
                metadataVolumes = hyperVAgentMetadata.Volumes.OfType<HyperVDeviceAsVolume>();
            }
            else
            {
                // Without a registered agent, a client is built from the descriptor and queried
                // for live state metadata.
                var hyperVAgentClient = (IHyperVVirtualMachineAgentClient)_agentClientFactory.Create(agentDescriptor);
                metadataVolumes = hyperVAgentClient.GetVirtualMachineStateMetadata(CancellationToken.None).StorageMetadata.Volumes.OfType<HyperVDeviceAsVolume>();
            }

            // Remote devices are kept whole because later steps need their owner hosts, disk path
            // and shared flag.
            remoteVolumes = metadataVolumes.Where(volume => volume.IsRemote && volumeNames.Contains(volume.Name))
                .Select(volume => volume).ToList();

            // Local volumes keep only their names, which is all the local protection requests
            // need.
            localVolumeName = new VolumeNameCollection(metadataVolumes.Where(volume => !volume.IsRemote && volumeNames.Contains(volume.Name))
                .Select(volume => volume.Name));
        }

        private void DoForRemoteServers(ProtectionAction action, List<HyperVDeviceAsVolume> remoteVolumes, AgentProtectionConfiguration protectionConfiguration, VirtualMachineResourceType resourceType, IHyperVServerAgent parentServerAgent, AgentDescriptor agentDescriptor, PauseResumeProtectionResult pauseResumeProtectionResult)
        {
            // Volumes on the same virtual disk path are handled once as a group.
            var devicesGroupedByPath = remoteVolumes.GroupBy(volume => volume.VirtualDiskPath);
            foreach (var deviceGroup in devicesGroupedByPath)
            {
                // Failures are collected per owner host name for this group only.
                var actionExceptions = new Dictionary<string, Exception>();
                var volumeNames = new VolumeNameCollection(deviceGroup.Select(volume => volume.Name));
                // May protect unprotected configuration volumes first, then returns the files of
                // this group's volumes.
                var requestedVolumes = this.GetVolumeFiles(volumeNames, protectionConfiguration, parentServerAgent, resourceType, agentDescriptor, pauseResumeProtectionResult);
                var requestedFiles = requestedVolumes.ToList();
                // Starts with every agent id mapped to these files; DoForRemoteServer removes ids
                // it reaches, so with files mapped to agents X and Y and owner hosts resolving
                // only to X, Y is left as a warning.
                var remoteServerAgentIds = requestedFiles.SelectMany(x => x.FileToHostMapping.Select(y => y.AgentId.ToString())).Distinct().ToList();
                if (requestedFiles.Any())
                {
                    // All owner hosts are tried, taken from the group's first device.
                    foreach (var ownerHost in deviceGroup.First().PossibleOwnerHosts)
                    {
                        this.DoForRemoteServer(action, ownerHost, actionExceptions, remoteServerAgentIds, requestedFiles);
                    }
                }

                // Returns null when failures are only warnings, which are then appended to
                // remoteServerAgentIds.
                var exception = AggregateActionOnRemoteServersException(deviceGroup.First().PossibleOwnerHosts, actionExceptions, remoteServerAgentIds);
                // Each volume in the group gets the same exception and warning list.
                FillPauseResumeProtectionResult(pauseResumeProtectionResult, volumeNames, exception, remoteServerAgentIds);
            }
        }

        private void DoForRemoteServer(ProtectionAction action, string ownerHost, Dictionary<string, Exception> actionExceptions, List<string> remoteServerAgentIds, List<ProtectedFile> remoteVolumeFiles)
        {
            var protectedAgent = this._agentsProvider.ProtectedAgents.FindByHostName(ownerHost);
            // An owner host without a protected agent is recorded with a message chosen by the
            // action.
            if (protectedAgent == null)
            {
                actionExceptions.Add(ownerHost, ComposeAgentNotProtectedException(ownerHost, action));
                return;
            }

            // Removed before the call, so a reached host never appears as a warning even if its
            // call fails; that failure is tracked in actionExceptions instead.
            remoteServerAgentIds.Remove(protectedAgent.Id.ToString());
            var pauseResumeClient = (IFileProtectionClient)protectedAgent.GetAgentClient();
            try
            {
                // Actions other than pause and resume make no call.
                switch (action)
                {
                    case ProtectionAction.PauseProtection:
                        pauseResumeClient.PauseProtection(new VolumeFilesCollection(remoteVolumeFiles));
                        break;
                    case ProtectionAction.ResumeProtection:
                        pauseResumeClient.ResumeProtection(new VolumeFilesCollection(remoteVolumeFiles));
                        break;
                }
            }
            catch (ServiceMethodCallFailedException ex)
            {
                // Only ServiceMethodCallFailedException is collected; other exceptions leave the
                // method.
                actionExceptions.Add(ownerHost, TransformServiceMethodCallFailedException(ex));
            }
        }

        private AggregateException AggregateActionOnRemoteServersException(StringCollection possibleOwnerHosts, Dictionary<string, Exception> actionExceptions, List<string> agentIdsWithWarning)
        {
            // Critical if any failure has an inner exception that is not a path mapping failure
            // and whose own inner HResult is something other than could-not-connect, or if every
            // owner host failed. With hosts A and B and only A unable to connect, the result is
            // not critical.
            var isCriticalErrorDuringProtection =
                actionExceptions.Values.Any(ex => ex.InnerException != null && !(ex.InnerException is NetworkLocalPathMappingFailedException) && (ex.InnerException.InnerException != null && ex.InnerException.InnerException.HResult != CouldNoConnectHResult)) ||
                possibleOwnerHosts.All(ownerHost => actionExceptions.Keys.Contains(ownerHost));
            // Non-critical failures become warnings by agent id; a failed host with no protected
            // agent turns the outcome critical.
            if (!isCriticalErrorDuringProtection && actionExceptions.Count > 0)
            {
                foreach (var actionException in actionExceptions)
                {
                    var protectedAgent = this._agentsProvider.ProtectedAgents.FindByHostName(actionException.Key);
                    if (protectedAgent != null)
                    {
                        agentIdsWithWarning.Add(protectedAgent.Id.ToString());
                    }
                    else
                    {
                        isCriticalErrorDuringProtection = true;
                    }
                }
            }

            // All collected exceptions are wrapped together only when critical.
            return isCriticalErrorDuringProtection ? new AggregateException(actionExceptions.Values) : null;
        }

        private static Exception TransformServiceMethodCallFailedException(ServiceMethodCallFailedException exception)
        {
            // Unauthorized requests become a connection error naming the host from the request
            // URI.
            if (exception is HttpUnauthorizedRequestException)
            {
                var message = SafeFormatter.Format(
                    HyperVLocalization.Culture,
                    HyperVLocalization.SmbOwnerAuthorizationError,
                    exception.Uri.Host,
                    WhiteLabelStrings.CoreProductName);
                return new AgentConnectionException(message, exception);
            }
            else if (exception.InnerException != null
                     && exception.InnerException.HResult == CouldNoConnectHResult
                     && exception.GetBaseException() is System.Net.Sockets.SocketException)
            {
                var message = SafeFormatter.Format(
                    AgentsLocalization.Culture,
                    AgentsLocalization.AgentServiceIsNotRunningErrorMessage,
                    WhiteLabelStrings.AgentProductName);
                return new AgentConnectionException(message, exception);
            }

            // Anything else is passed on unchanged.
            return exception;
        }

        private static void FillPauseResumeProtectionResult(
            PauseResumeProtectionResult pauseResumeProtectionResult,
            VolumeNameCollection volumeNames,
            Exception operationException = null,
            List<string> agentIdsWithWarning = null)
        {
            // Each volume is recorded with the same exception and warning list.
            foreach (var volumeName in volumeNames)
            {
                FillPauseResumeProtectionResult(pauseResumeProtectionResult, volumeName, operationException, agentIdsWithWarning);
            }
        }

        private static void FillPauseResumeProtectionResult(
            PauseResumeProtectionResult pauseResumeProtectionResult,
            VolumeName volumeName,
            Exception operationException = null,
            List<string> agentIdsWithWarning = null)
        {
            // The first result for a volume wins; later calls for it are ignored even if they
            // carry an exception.
            if (pauseResumeProtectionResult.ActionOnVolumeResults.Any(result => result.VolumeName == volumeName))
            {
                return;
            }

            var actionOnVolumesResult = new ActionOnVolumeResult { VolumeName = volumeName };
            // A null exception leaves the volume marked without an error.
            if (operationException != null)
            {
                actionOnVolumesResult.Exception = operationException;
            }

            // Warning ids are copied into the volume's own list.
            if (agentIdsWithWarning != null)
            {
                actionOnVolumesResult.AgentIdsWithWarning.AddRange(agentIdsWithWarning);
            }

            pauseResumeProtectionResult.ActionOnVolumeResults.Add(actionOnVolumesResult);
        }

        private static Exception ComposeAgentNotProtectedException(string serverName, ProtectionAction action = ProtectionAction.None)
        {
            string message;
            // Resume failures get their own message; pause and the default action share the
            // unprotected-server message, and either way an OperationFailedException is returned,
            // not thrown.
            switch (action)
            {
                case ProtectionAction.ResumeProtection:
                    message = SafeFormatter.Format(
                        HyperVLocalization.Culture,
                        HyperVLocalization.SmbServerResumeProtectionFailedError,
                        serverName);
                    break;
                default:
                    message = SafeFormatter.Format(
                        HyperVLocalization.Culture,
                        HyperVLocalization.DetectedUnprotectedRemoteServerError,
                        serverName);
                    break;
            }

            return new OperationFailedException(message);
        }
    }
}
