using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;
using Alphaleonis.Win32.Filesystem;
using DatabaseClient.Contracts.DatabaseClient;
using DatabaseClient.Contracts.SelectionProvider;
using DatabaseClient.Implementation.DatabaseClient;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Core.Contracts.VSphere.MetadataCaching;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.VSphere.MetadataCaching
{
    /// <summary>
    /// The vmware metadata caching service manages a cache of vmware metadata for different agents
    /// </summary>
    public sealed class VSphereMetadataCachingService : IVSphereMetadataCachingService
    {
        private readonly IDatabaseClientProvider _databaseClientProvider = new DatabaseClientProvider();
        private readonly Lazy<IDatabaseClient<EsxVolumeMetadata>> _volumesMetadataDatabaseClient;
        /// <summary>
        /// Guards every database read and write. The agent metadata methods go through MemoryCache,
        /// which is thread-safe on its own, so they do not take this lock.
        /// </summary>
        private readonly object _cacheLock = new object();
        private readonly IConfigurationService _baseConfigurationService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly TimeSpan _agentMetadataUpdatePeriod;

        /// <summary>
        /// Initializes a new instance of the <see cref="VSphereMetadataCachingService"/> class
        /// </summary>
        /// <param name="metadataCacheService">The metadata caching service that notifies about metadata caching updates.</param>
        /// <param name="agentsProvider">The provider of the agents.</param>
        /// <param name="baseConfigurationService">The service that manages configuration changes</param>
        public VSphereMetadataCachingService(IMetadataCacheService metadataCacheService, IAgentsProvider agentsProvider, IConfigurationService baseConfigurationService = null)
        {
            //we use the container since we want to dealwith the injected configuration service
            _baseConfigurationService = baseConfigurationService ?? Container.Current.Resolve<IConfigurationService>();
            // On every metadata refresh of an ESX agent, that agent's stored volumes are cleared.
            metadataCacheService.MetadataCacheUpdating += OnMetadataCacheUpdating;
            _agentsProvider = agentsProvider;
            // Throws InvalidCastException unless the service implements
            // IConfigurableService<MetadataCacheServiceConfiguration>. The period is read once
            // here, so later configuration changes are not picked up.
            _agentMetadataUpdatePeriod = ((IConfigurableService<MetadataCacheServiceConfiguration>)metadataCacheService).ReadConfiguration().AgentMetadataUpdatePeriod;

            //we lazy create the database since it may be out of space, and we don't want to fail the application because of it.
            _volumesMetadataDatabaseClient = new Lazy<IDatabaseClient<EsxVolumeMetadata>>(CreateDatabaseClient);
        }

        /// <summary>
        /// The first access runs CreateDatabaseClient, which opens the connection and prunes stale
        /// rows.
        /// </summary>
        private IDatabaseClient<EsxVolumeMetadata> VolumesMetadataDatabaseClient { get { return _volumesMetadataDatabaseClient.Value; } }

        /// <summary>
        /// Gets the vmfs volumes metadata of a specific vmware agent given its storage volume id.
        /// </summary>
        /// <param name="agentDescriptor">The descriptor of agent whose volumes metadata is to be retrieved.</param>
        /// <param name="virtualDiskId">The storage volumes id.</param>
        /// <returns>The matching metadata; an empty collection if none is available.</returns>
        public EsxVolumeMetadataCollection GetVolumesMetadata(AgentDescriptor agentDescriptor, string virtualDiskId)
        {
            var returnValue = new EsxVolumeMetadataCollection();
            lock (_cacheLock)
            {
                // A null disk id returns an empty collection without touching the database.
                if (virtualDiskId != null)
                {
                    foreach (var volumeMetadata in GetAgentCachedVolumes(agentDescriptor).Where(x => x.DeviceId == virtualDiskId))
                    {
                        returnValue.Add(volumeMetadata);
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Gets all volumes metadata that exist for a specific vmware agent.
        /// </summary>
        /// <param name="agentDescriptor">The descriptor of agent whose volumes metadata is to be retrieved.</param>
        /// <returns>The matching metadata; an empty collection if none is available.</returns>
        public EsxVolumeMetadataCollection GetAllVolumesMetadata(AgentDescriptor agentDescriptor)
        {
            var returnValue = new EsxVolumeMetadataCollection();
            lock (_cacheLock)
            {
                returnValue.AddRange(GetAgentCachedVolumes(agentDescriptor));
            }

            return returnValue;
        }

        /// <summary>
        /// Sets the volumes metadata of a specific vmware agent given its storage volume id.
        /// </summary>
        /// <param name="agentDescriptor">The descriptor of agent whose volumes metadata is to be retrieved.</param>
        /// <param name="virtualDiskId">The storage volumes id.</param>
        /// <param name="volumesMetadata">The volumes metadata to cache.</param>
        public void SetVolumesMetadata(AgentDescriptor agentDescriptor, string virtualDiskId, EsxVolumeMetadataCollection volumesMetadata)
        {
            lock (_cacheLock)
            {
                var cachedMetadata = GetAgentCachedVolumes(agentDescriptor).Where(x => x.DeviceId == virtualDiskId);
                cachedMetadata.ForEach(x => VolumesMetadataDatabaseClient.Remove(x));
                // A null collection only deletes the existing rows for this disk.
                if (volumesMetadata != null)
                {
                    // Rows are found later only by AgentHost, so it is stamped with the same
                    // HostUri string used in queries. This changes the caller's items. Their
                    // DeviceId must already be set, or Contains and GetVolumesMetadata will not
                    // match them.
                    volumesMetadata.ForEach(x => x.AgentHost = agentDescriptor.HostUri.ToString());
                    VolumesMetadataDatabaseClient.InsertRange(volumesMetadata);
                }
            }
        }

        /// <summary>
        /// Determines if there is volume metadata for the specified virtual disk
        /// </summary>
        /// <param name="agentDescriptor">The descriptor of agent whose volumes metadata is to be retrieved.</param>
        /// <param name="virtualDiskId">The id of the virtual disk we answer the existence query.</param>
        /// <returns>true if there is volume metadata for the specified virtual disk.</returns>
        public bool Contains(AgentDescriptor agentDescriptor, string virtualDiskId)
        {
            lock (_cacheLock)
            {
                var cachedMetadata = GetAgentCachedVolumes(agentDescriptor).Where(x => x.DeviceId == virtualDiskId);
                return cachedMetadata.Any();
            }
        }

        /// <summary>
        /// Clears the cached volume metadata for the specified vmware agent.
        /// </summary>
        /// <param name="agentDescriptor">The vmware agent whose metadata is to be deleted.</param>
        public void ClearVolumesMetadata(AgentDescriptor agentDescriptor)
        {
            lock (_cacheLock)
            {
                var cachedMetadata = GetAgentCachedVolumes(agentDescriptor);
                cachedMetadata.ForEach(x => VolumesMetadataDatabaseClient.Remove(x));
            }
        }

        /// <summary>
        /// Gets the agent's metadata from the cache
        /// </summary>
        /// <param name="agentDescriptor">The descriptor of agent whose metadata is to be retrieved.</param>
        /// <returns>The matching metadata if available, null otherwise.</returns>
        public AgentMetadata GetAgentMetadata(AgentDescriptor agentDescriptor)
        {
            // A missing or expired key returns null, and casting it gives null.
            var returnValue = (AgentMetadata)MemoryCache.Default.Get(GetAgentMetadataKey(agentDescriptor));
            return returnValue;
        }

        /// <summary>
        /// Sets the agent's metadata in the cache
        /// </summary>
        /// <param name="agentDescriptor">The descriptor of agent whose metadata is to be set.</param>
        /// <param name="metadata">The metadata to cache.</param>
        public void SetAgentMetadata(AgentDescriptor agentDescriptor, AgentMetadata metadata)
        {
            // Absolute expiry: with a five-minute update period, an entry set now is gone five
            // minutes later, and then GetAgentMetadata returns null.
            MemoryCache.Default.Set(GetAgentMetadataKey(agentDescriptor), metadata, DateTimeOffset.Now.Add(_agentMetadataUpdatePeriod));
        }


        /// <summary>
        /// Gets the key to be used in the memory cache
        /// </summary>
        /// <param name="agentDescriptor">The descriptor of agent whose metadata is to be set.</param>
        /// <returns>Gets the key to be used with the vmware agent.</returns>
        private static string GetAgentMetadataKey(AgentDescriptor agentDescriptor)
        {
            // MemoryCache.Default is shared across the process, so the prefix keeps these keys
            // apart from other entries. Invariant culture keeps the key the same under any locale.
            return string.Format(CultureInfo.InvariantCulture, "EsxVirtualMachineAgentMetadata_{0}", agentDescriptor.HostUri.ToString());
        }

        private IEnumerable<EsxVolumeMetadata> GetAgentCachedVolumes(AgentDescriptor agentDescriptor)
        {
            return VolumesMetadataDatabaseClient.Where(x => x.AgentHost, Is.EqualTo, agentDescriptor.HostUri.ToString()).Select();
        }

        private void OnMetadataCacheUpdating(object sender, MetadataCacheServiceEventArgs e)
        {
            // Agents that are not ESX virtual machine agents are ignored.
            var vmwareAgent = e.Agent as IEsxVirtualMachineAgent;
            if (vmwareAgent != null)
            {
                this.ClearVolumesMetadata(vmwareAgent.Descriptor);
            }
        }

        /// <summary>
        /// Opens the volume database and drops rows whose AgentHost matches no current ESX agent.
        /// If that throws a SQLiteException, the file is deleted and a new empty client is returned
        /// without pruning. Any other exception is cached by the Lazy and rethrown on every later
        /// access to VolumesMetadataDatabaseClient.
        /// </summary>
        private IDatabaseClient<EsxVolumeMetadata> CreateDatabaseClient()
        {
            var returnValue = _databaseClientProvider.GetClient<EsxVolumeMetadata>(_baseConfigurationService);
            returnValue.OpenConnection();
            try
            {
                // The public methods first touch the Lazy while already holding _cacheLock.
                // Monitor locks are re-entrant, so taking it again on the same thread does not
                // deadlock.
                lock (_cacheLock)
                {
                    var currentVmwareServicesInstances = _agentsProvider.EsxVirtualMachineAgents.Select(x => x.Value.Descriptor.HostUri.ToString()).ToList();
                    var storedMetadataVmwareServicesInstances = returnValue.SelectAll();
                    foreach (var storedAgentMetadata in storedMetadataVmwareServicesInstances)
                    {
                        // All returns true on an empty list, so when no ESX agents exist every
                        // stored row is removed.
                        if (currentVmwareServicesInstances.All(x => storedAgentMetadata.AgentHost != x))
                        {
                            returnValue.Remove(storedAgentMetadata);
                        }
                    }
                }
            }
            catch (SQLiteException)
            {
                //this is most probably caused by file corruption if the process crashed.
                var fileName = returnValue.GetUnderlyingConnection().ConnectionString;
                // The connection string is parsed to get DataSource, which is the database file
                // path.
                var builder = new SQLiteConnectionStringBuilder(fileName);
                // The client must be disposed before deleting, or the open connection keeps the
                // file locked and File.Delete fails.
                returnValue.Dispose();
                File.Delete(builder.DataSource);
                returnValue = _databaseClientProvider.GetClient<EsxVolumeMetadata>(_baseConfigurationService);
                returnValue.OpenConnection();
            }

            return returnValue;
        }
    }
}
