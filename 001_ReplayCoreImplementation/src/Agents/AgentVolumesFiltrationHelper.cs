/*
 * Decides which of an agent's volumes may be protected and which hold the core's own repositories.
 * The repository check resolves each repository file or folder path on the core to its volume root
 * through IWin32, then matches that root against the agent's volume mount points. It runs only
 * when the agent resolves to the core's own machine and never for cluster agents.
 * SelectAgentVolumesAvailableForProtection instead chains lazy LINQ filters over the agent
 * metadata: cluster or non-cluster disks, a repository flag, read-only, virtual bus and, unless
 * configuration allows it, CSVFS volumes. The public Without and Select overloads all defer to the
 * same private matcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.Agents
{
    public class AgentVolumesFiltrationHelper : IAgentVolumesFiltrationHelper
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private const string LocalHostName = "localhost";

        private readonly IWin32 _win32;

        private readonly IAgentsProvider _agentsProvider;

        private readonly IRepositoriesProvider _repositoriesProvider;

        private readonly IMetadataCacheService _metadataCacheService;

        /// <summary>
        /// Read once from core configuration at construction; later configuration changes do not
        /// affect an existing instance.
        /// </summary>
        private readonly bool _allowCsvfsProtection;


        public AgentVolumesFiltrationHelper(IMetadataCacheService metadataCacheService,
                                            IRepositoriesProvider repositoriesProvider,
                                            IAgentsProvider agentsProvider,
                                            ICoreSettingsService coreSettingsService,
                                            IWin32 win32)
        {
            _metadataCacheService = metadataCacheService;
            _repositoriesProvider = repositoriesProvider;
            _agentsProvider = agentsProvider;
            _win32 = win32;
            _allowCsvfsProtection = coreSettingsService.ReadConfiguration().AllowCsvfsProtection;
        }

        /// <summary>
        /// Filters out set of agent's volumes containing any of the core repositories
        /// </summary>
        /// <typeparam name="TVolume">Type of volume</typeparam>
        /// <param name="agentDescriptor">Agent descriptor</param>
        /// <param name="volumes">Volumes collection</param>
        /// <param name="repositoryPaths">Paths to core repositories files</param>
        /// <returns>Filtered collection of agent's volumes</returns>
        public IEnumerable<TVolume> WithoutVolumesContainingCoreRepositories<TVolume>(AgentDescriptor agentDescriptor,
            ICollection<TVolume> volumes,
            ICollection<string> repositoryPaths)
            where TVolume : Volume
        {
            // Except uses the default equality comparer of TVolume and is deferred, so the
            // returned sequence is evaluated against volumes only when the caller enumerates it.
            var volumesContainingCoreRepositories = GetVolumesContainingCoreRepositories(agentDescriptor, volumes, repositoryPaths);
            return volumes.Except(volumesContainingCoreRepositories);
        }

        /// <summary>
        /// Filters out set of agent's volumes containing any of the core repositories
        /// </summary>
        /// <typeparam name="TVolume">Type of volume</typeparam>
        /// <param name="agentDescriptor">Agent descriptor</param>
        /// <param name="volumes">Volumes collection</param>
        /// <returns>Filtered collection of agent's volumes</returns>
        public IEnumerable<TVolume> WithoutVolumesContainingCoreRepositories<TVolume>(
            AgentDescriptor agentDescriptor,
            ICollection<TVolume> volumes)
            where TVolume : Volume
        {
            var volumesContainingCoreRepositories = GetVolumesContainingCoreRepositories(agentDescriptor, volumes);
            return volumes.Except(volumesContainingCoreRepositories);
        }

        /// <summary>
        /// Selects agent volumes containing any of the core repositories
        /// </summary>
        /// <typeparam name="TVolume">Type of volume</typeparam>
        /// <param name="agentDescriptor">Agent descriptor</param>
        /// <param name="volumes">Volumes collection</param>
        /// <param name="repositoryPaths">Paths to core repositories files</param>
        /// <returns>
        /// <typeparamref name="TVolume" /> volumes containing core repositories</returns>
        public IEnumerable<TVolume> SelectAgentVolumesContainingCoreRepositories<TVolume>(AgentDescriptor agentDescriptor, IEnumerable<TVolume> volumes, IEnumerable<string> repositoryPaths)
            where TVolume : Volume
        {
            // Returns the matching volumes themselves; the extra repository paths are merged with
            // the core's own repository paths, not used instead of them.
            return GetVolumesContainingCoreRepositories(agentDescriptor, volumes, repositoryPaths);
        }

        /// <summary>
        /// Selects agent volumes containing any of the core repositories
        /// </summary>
        /// <typeparam name="TVolume">Type of volume</typeparam>
        /// <param name="agentDescriptor">Agent descriptor</param>
        /// <param name="volumes">Volumes collection</param>
        /// <returns>
        /// <typeparamref name="TVolume" /> volumes containing core repositories</returns>
        public IEnumerable<TVolume> SelectAgentVolumesContainingCoreRepositories<TVolume>(AgentDescriptor agentDescriptor, IEnumerable<TVolume> volumes)
            where TVolume : Volume
        {
            return GetVolumesContainingCoreRepositories(agentDescriptor, volumes);
        }

        /// <summary>
        /// Selects the agent volumes that are available for protection.
        /// </summary>
        /// <param name="agentMetadata">The agent metadata.</param>
        /// <param name="agentDescriptor">Agent descriptor</param>
        public IEnumerable<Volume> SelectAgentVolumesAvailableForProtection(AgentMetadata agentMetadata, AgentDescriptor agentDescriptor)
        {
            // Splits on IsClusterDisk and keeps the group matching whether the agent counts as a
            // cluster, meaning the cluster agent type or a replicated cluster.
            IEnumerable<Common.Contracts.Metadata.Storage.Volume> volumes = SeparateVolumesByAgentType(agentMetadata.Volumes, agentDescriptor);

            // Linux virtual machines take only unshared Hyper-V device volumes from the full
            // metadata list. None of the filters below apply to them.
            if (agentDescriptor.MachineFlags.HasFlag(MachineFlags.IsLinux) &&
                agentDescriptor.MachineFlags.HasFlag(MachineFlags.IsVirtualMachine))
            {
                // Uses agentMetadata.Volumes directly, so the cluster-disk split computed above is
                // discarded for these machines.
                volumes = SeparateVolumesOnSharedVhdx(agentMetadata.Volumes);
                return volumes;
            }

            // Each step wraps the previous sequence in a deferred Where, so nothing is filtered
            // until the caller enumerates; the order does not change the result since every step
            // only removes volumes.
            volumes = WithoutVolumesContainingCoreRepositoriesInternal(volumes);
            volumes = WithoutReadonly(volumes);
            volumes = WithoutVirtuals(volumes, agentMetadata);

            if (!_allowCsvfsProtection)
            {
                // CSVFS volumes are dropped unless AllowCsvfsProtection was set.
                volumes = WithoutCsvfs(volumes);
            }

            return volumes;
        }

        /// <summary>
        /// Returns only volumes that are not shared
        /// </summary>
        private static IEnumerable<Common.Contracts.Metadata.Storage.Volume> SeparateVolumesOnSharedVhdx(VolumesCollection volumes)
        {
            // Other volume types become null in the cast and are then dropped by the null check,
            // so non-device volumes are never returned here.
            return volumes
                .Select(volume => volume as HyperVDeviceAsVolume) // Only HyperVDeviceAsVolume has IsShared property
                .Where(volume => volume != null && !volume.IsShared);
        }

        /// <summary>
        /// Returns those volumes in a source set that contain Replay's core repository
        /// </summary>
        /// <typeparam name="TVolume">Type of volume</typeparam>
        /// <param name="agentDescriptor">Agent descriptor</param>
        /// <param name="volumes">Source volumes</param>
        /// <param name="repositoryPaths">Paths to core repositories files</param>
        /// <returns>Subset of volumes that contain Replay's core repository</returns>
        private IEnumerable<TVolume> GetVolumesContainingCoreRepositories<TVolume>(
            AgentDescriptor agentDescriptor,
            IEnumerable<TVolume> volumes, IEnumerable<string> repositoryPaths = null)
            where TVolume : Volume
        {
            var volumesContainingCoreRepositories = new List<TVolume>();

            // Cluster agents and replicated clusters get an empty list, so both Without overloads
            // return every volume unchanged for them.
            if (agentDescriptor.AgentType == AgentType.ClusterAgent ||
                IsReplicatedCluster(agentDescriptor.Id))
            {
                _logger.Trace("Agent is cluster. Exclusion is not performed");
                return volumesContainingCoreRepositories;
            }

            // A null HostUri is treated as an empty host name rather than throwing.
            var agentHostNameOrIp = (agentDescriptor.HostUri != null) ? agentDescriptor.HostUri.Host : string.Empty;
            var agentIsLocatedOnTheSamePhysicalMachineAsCore = CoreAndAgentAreLocatedOnTheSameMachine(agentHostNameOrIp);
            if (agentIsLocatedOnTheSamePhysicalMachineAsCore)
            {
                _logger.Trace("Agent '{0}' is located on this physical machine", agentHostNameOrIp);
                
                // Maps every mount point to its volume; if two volumes report the same mount point
                // the later one wins. Roots returned by GetVolumePathName are looked up in this
                // map.
                var volumeByMountPoint = new Dictionary<string, TVolume>();
                foreach (var volume in volumes)
                {
                    foreach (var mountPoint in volume.MountPoints)
                    {
                        volumeByMountPoint[mountPoint] = volume;
                    }
                }

                // A fresh list is built on each call, so appending the caller's paths does not
                // alter the providers' data; Distinct then drops paths given by both sources.
                var ownRepositoriesPaths = GetRepositoryPaths();
                
                if (repositoryPaths != null)
                {
                    ownRepositoriesPaths.AddRange(repositoryPaths);
                }
                
                foreach (var path in ownRepositoriesPaths.Distinct())
                {
                    string repositoryRootPath = null;
                    try
                    {
                        // A failing Win32 call for one path is logged and leaves the root null, so
                        // that path is skipped and the loop continues with the next.
                        repositoryRootPath = GetDriveRootPathFromPath(volumeByMountPoint.Keys, path);
                    }
                    catch (Win32ApiFailedException ex)
                    {
                        _logger.ErrorException(ex, "Failed to get a drive root path from the repository path: '{0}'", path);
                    }

                    if (!string.IsNullOrEmpty(repositoryRootPath))
                    {
                        var containingVolume = volumeByMountPoint[repositoryRootPath];
                        volumesContainingCoreRepositories.Add(containingVolume);
                        // Removing the mount point means a second repository on the same root
                        // finds no key, gets null from GetDriveRootPathFromPath, and the volume is
                        // added only once. Example: a data file and a metadata file under the same
                        // drive root add that volume once.
                        volumeByMountPoint.Remove(repositoryRootPath);
                        _logger.Trace("Volume '{0}' (mount point: '{1}') contains core repository file '{2}'", containingVolume.Name, repositoryRootPath, path);
                    }
                }
            }
            return volumesContainingCoreRepositories;
        }

        private bool CoreAndAgentAreLocatedOnTheSameMachine(string agentHostNameOrIp)
        {
            IPAddress agentIpAddress;
            return IPAddress.TryParse(agentHostNameOrIp, out agentIpAddress)
                ? IPAddress.IsLoopback(agentIpAddress) ||
                  _metadataCacheService.GetCoreMetadata()
                                       .IPAddresses.Any(
                                           ip =>
                                           string.Equals(agentIpAddress.ToString(), ip.Address,
                                                         StringComparison.OrdinalIgnoreCase))
                : string.Equals(Environment.MachineName, agentHostNameOrIp, StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(LocalHostName, agentHostNameOrIp, StringComparison.OrdinalIgnoreCase);
        }

        private List<string> GetRepositoryPaths()
        {
            // Each DVM repository contributes two paths per file, its data path and its metadata
            // path, so a volume holding either one is excluded.
            var dvmRemoteFilePaths = _repositoriesProvider.DvmRepositories
                                                          .SelectMany(repo => repo.Value.Files)
                                                          .SelectMany(file => new[] { file.Specification.DataPath, file.Specification.MetadataPath })
                                                          .ToList();
            // O3E and phantom O3E repositories contribute their root folder only; entries with a
            // null root are skipped so no null from these sources reaches GetVolumePathName.
            var o3eFilePaths = _repositoriesProvider.O3ERepositories.Values.Select(x => x.RootFolderPath)
                .Where(x => x != null);

            var o3ePhantomFilePaths = _repositoriesProvider.O3EPhantomRepositories.Values.Select(x => x.RootFolderPath)
                .Where(x => x != null);

            var ownRepositoriesPaths = new List<string>();

            ownRepositoriesPaths.AddRange(dvmRemoteFilePaths);
            ownRepositoriesPaths.AddRange(o3eFilePaths);
            ownRepositoriesPaths.AddRange(o3ePhantomFilePaths);

            return ownRepositoriesPaths;
        }

        private IEnumerable<Volume> SeparateVolumesByAgentType(
            IEnumerable<Volume> volumes, AgentDescriptor agentDescriptor)
        {
            var defaultAgentVolumes = volumes.Separate(x => x.IsClusterDisk);

            // ToList materializes the chosen group so the lazy filters applied afterwards do not
            // run Separate again.
            var entityVolumes = defaultAgentVolumes[isCluster: agentDescriptor.AgentType == AgentType.ClusterAgent || IsReplicatedCluster(agentDescriptor.Id)].ToList();
            return entityVolumes;
        }

        private static IEnumerable<Volume> WithoutVirtuals(IEnumerable<Volume> volumes, AgentMetadata agentMetadata)
        {
            var volumesOnOnlyPhysicalDisks = volumes.Where(
                x => x.DiskNumbers.All(
                    dn =>
                    {
                        // A disk number missing from the metadata counts as physical, and a volume
                        // with no disk numbers passes because All is true on an empty sequence.
                        // Example: disk 0 on a virtual bus and disk 1 on SAS; a volume on disk 1
                        // stays, one spanning disks 0 and 1 is removed.
                        var disk = agentMetadata.Disks.FirstOrDefault(d => d.DiskNumber == dn);
                        return disk == null || disk.BusType != StorageBusType.Virtual;
                    }));
            return volumesOnOnlyPhysicalDisks;
        }

        private static IEnumerable<Volume> WithoutReadonly(IEnumerable<Volume> volumes)
        {
            var writableVolumes = volumes.Where(x => !x.IsReadOnly);
            return writableVolumes;
        }

        private static IEnumerable<Volume> WithoutCsvfs(IEnumerable<Volume> volumes)
        {
            var writableVolumes = volumes.Where(x => x.FileSystem != FileSystemType.Csvfs);
            return writableVolumes;
        }

        private static IEnumerable<Volume> WithoutVolumesContainingCoreRepositoriesInternal(IEnumerable<Volume> volumes)
        {
            // Relies on the ContainsRepository flag already set in the metadata rather than the
            // path matching used by the public methods.
            var resultVolumes = volumes.Where(x => x.ContainsRepository == false);
            return resultVolumes;
        }

        private string GetDriveRootPathFromPath(IEnumerable<string> volumePaths, string path)
        {
            var rootPath = _win32.GetVolumePathName(path);
            // Returns the matching mount point key, or null when the path's volume root is not
            // among the agent's mount points; the comparison ignores case, e.g. C:\ matches c:\.
            return volumePaths.FirstOrDefault(x => x.Equals(rootPath, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsReplicatedCluster(Guid agentId)
        {
            // True only for a replicated agent that is a cluster itself, not a node: a non-empty
            // ParentClusterId marks a member of another cluster. An unknown id yields no
            // IReplicatedAgent and so false.
            var isReplicatedCluster = _agentsProvider.ReplicatedAgents.GetValueOrDefault(agentId) is IReplicatedAgent replicatedAgent &&
                                      replicatedAgent.IsCluster && replicatedAgent.ParentClusterId == Guid.Empty;
            return isReplicatedCluster;
        }
    }
}
