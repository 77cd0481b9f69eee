/*
 * Caches Hyper-V metadata in two stores. Agent and summary metadata go in MemoryCache.Default,
 * keyed by host URI and expiring one AgentMetadataUpdatePeriod after being set. VM state metadata
 * goes in a database client that is opened lazily and, on first use, pruned of agents no longer
 * known. GetStateMetadata serves a stored row when present; otherwise it runs the caller's remote
 * call through a per-agent SingletonTask and stores the result. The metadata cache service's
 * updating event clears stored state for protected agents and for the shared VHDX owners of
 * cluster agents, and all database access happens under one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Data.SQLite;
using Alphaleonis.Win32.Filesystem;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Implementation;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Ioc = Replay.Common.Ioc;
using DatabaseClient.Contracts;
using DatabaseClient.Contracts.DatabaseClient;
using DatabaseClient.Implementation;
using DatabaseClient.Implementation.DatabaseClient;
using SelectionProvider = DatabaseClient.Contracts.SelectionProvider;

namespace Replay.Core.Implementation.HyperV.MetadataCaching
{
public sealed class HyperVMetadataCachingService : IHyperVMetadataCachingService
{
  public HyperVMetadataCachingService(
    IMetadataCacheService metadataCacheService,
    IAgentsProvider agentsProvider,
    IConfigurationService baseConfigurationService = null)
  {
    // Falls back to the IoC container when no configuration service is passed.
    _baseConfigurationService =
      baseConfigurationService ?? Ioc.Container.Current.Resolve<IConfigurationService>();
    metadataCacheService.MetadataCacheUpdating += MetadataCacheUpdatingHandler;
    // The period is read once here, so later changes to the cache configuration do not affect the
    // expiry of entries set by this instance.
    _agentMetadataUpdatePeriod = metadataCacheService.ReadConfiguration().AgentMetadataUpdatePeriod;
    _agentsProvider = agentsProvider;

    // Lazy defers opening the database, and the stale-row cleanup in
    // InitStateMetadataDatabaseClient, until state metadata is first needed.
    _stateMetadataDatabaseClient =
      new Lazy<IDatabaseClient<HyperVVirtualMachineStateMetadata>>(InitStateMetadataDatabaseClient);
  }

  public HyperVVirtualMachineStateMetadata GetStateMetadata(Guid id, Func<HyperVVirtualMachineStateMetadata> remoteCall, CancellationToken cancellationToken)
  {
    SingletonTask<HyperVVirtualMachineStateMetadata> singletonTask;
    HyperVVirtualMachineStateMetadata stateMetadata;
    lock (_lockObject)
    {
      stateMetadata = GetCachedStateMetadata(id);
      if (stateMetadata != null)
      {
        _logger.Debug("Found cached state metadata for agent {0}", id);
        return stateMetadata;
      }

      // Reuses the task already registered for this id, so callers for the same agent share one
      // SingletonTask. Because this runs under the lock, the TryAdd below cannot race another add,
      // and the read-back returns the task just stored.
      _agentDescriptorMetadataTaskMap.TryGetValue(id, out singletonTask);
      if (singletonTask == null)
      {
        _logger.Debug("Creating new task for state metadata for agent {0}", id);
        var task = new SingletonTask<HyperVVirtualMachineStateMetadata>();
        _agentDescriptorMetadataTaskMap.TryAdd(id, task);
        _agentDescriptorMetadataTaskMap.TryGetValue(id, out singletonTask);
      }
    }

    if (singletonTask != null)
    {
      // The remote call runs outside the lock. Its result, even null, is written through
      // SetStateMetadata, which replaces any stored row for the id.
      stateMetadata = singletonTask.Execute(() =>
      {
        HyperVVirtualMachineStateMetadata freshStateMetadata = remoteCall();
        SetStateMetadata(id, freshStateMetadata);

        return freshStateMetadata;
      }, cancellationToken);
    }
    else
    {
      _logger.Debug("Unable to get state metadata for agent {0}", id);
      stateMetadata = null;
    }

    return stateMetadata;
  }

  public AgentMetadata GetAgentMetadata(AgentDescriptor agentDescriptor)
  {
    // MemoryCache returns null for a missing or expired key, so callers get null rather than an
    // exception.
    var agentMetadata = (AgentMetadata)MemoryCache.Default.Get(GetAgentMetadataKey(agentDescriptor), null);

    return agentMetadata;
  }

  public void SetAgentMetadata(AgentDescriptor agentDescriptor, AgentMetadata metadata)
  {
    // Absolute expiry: with a period of 5 minutes, an entry set now is dropped 5 minutes later,
    // however often it is read.
    MemoryCache.Default.Set(GetAgentMetadataKey(agentDescriptor), metadata, DateTimeOffset.Now.Add(_agentMetadataUpdatePeriod), null);
  }

  public AgentSummaryMetadata GetAgentSummaryMetadata(AgentDescriptor agentDescriptor)
  {
    var agentSummaryMetadata = (AgentSummaryMetadata)MemoryCache.Default.Get(GetAgentSummaryMetadataKey(agentDescriptor), null);

    return agentSummaryMetadata;
  }

  public void SetAgentSummaryMetadata(AgentDescriptor agentDescriptor, AgentSummaryMetadata metadata)
  {
    MemoryCache.Default.Set(GetAgentSummaryMetadataKey(agentDescriptor), metadata, DateTimeOffset.Now.Add(_agentMetadataUpdatePeriod), null);
  }

  public void ClearMetadata(AgentDescriptor agentDescriptor)
  {
    ClearMetadata(agentDescriptor.Id);
  }

  public void ClearMetadata(Guid id)
  {
    // Only the stored state metadata row is removed; MemoryCache agent and summary entries for the
    // same descriptor remain until they expire.
    lock (_lockObject)
    {
      HyperVVirtualMachineStateMetadata stateMetadata = GetCachedStateMetadata(id);
      if (stateMetadata != null)
      {
        StateMetadataDatabaseClient.Remove(stateMetadata);
      }

      _logger.Debug("State metadata for agent {0} was cleared.", id);
    }
  }

  public void MetadataCacheUpdatingHandler(object sender, MetadataCacheServiceEventArgs e)
  {
    var protectedAgent = e.Agent as IProtectedAgent;
    if (protectedAgent != null)
    {
      ClearMetadata(protectedAgent.Descriptor);
    }

    var hyperVClusterAgent = e.Agent as IHyperVClusterAgent;
    if (hyperVClusterAgent != null)
    {
      AgentProtectionConfiguration clusterProtectionConfiguration = hyperVClusterAgent.Configuration.OfProtection.Get();
      // Owners are gathered across every volume of every protection group. An id listed more than
      // once is cleared again, which changes nothing because removal only happens when a row
      // exists.
      IEnumerable<Guid> smbSharesOwnersAgentIds = clusterProtectionConfiguration.ProtectionGroups
                                                                                .SelectMany(pg => pg.VolumeNames)
                                                                                .SelectMany(v => v.SharedVhdxOwners);
      smbSharesOwnersAgentIds.ForEach(ClearMetadata);
    }
  }

  public bool HasStateMetadataInCache(Guid id)
  {
    HyperVVirtualMachineStateMetadata stateMetadata;
    lock (_lockObject)
    {
      stateMetadata = GetCachedStateMetadata(id);
    }

    return stateMetadata != null;
  }

  private static string GetAgentSummaryMetadataKey(AgentDescriptor agentDescriptor)
  {
    // Keyed by host URI rather than agent id, so descriptors sharing a HostUri share one cache
    // entry.
    return string.Format(CultureInfo.InvariantCulture, "HyperVAgentSummaryMetadata_{0}", agentDescriptor.HostUri.ToString());
  }

  private static string GetAgentMetadataKey(AgentDescriptor agentDescriptor)
  {
    return string.Format(CultureInfo.InvariantCulture, "HyperVAgentMetadata_{0}", agentDescriptor.HostUri.ToString());
  }

  private void SetStateMetadata(Guid id, HyperVVirtualMachineStateMetadata stateMetadata)
  {
    lock (_lockObject)
    {
      HyperVVirtualMachineStateMetadata storedStateMetadata = GetCachedStateMetadata(id);
      // Removing before inserting keeps at most one row per agent id. GetCachedStateMetadata
      // relies on this because SingleOrDefault throws when more than one row matches.
      if (storedStateMetadata != null)
      {
        StateMetadataDatabaseClient.Remove(storedStateMetadata);
      }

      if (stateMetadata != null)
      {
        // Set agent id because State metadata is nested metadata at the moment and agent id is omitted
        stateMetadata.AgentId = id.ToString();
        StateMetadataDatabaseClient.Insert(stateMetadata);
      }
    }
  }

  private HyperVVirtualMachineStateMetadata GetCachedStateMetadata(Guid agentId)
  {
    // Queries the database by the string form of the agent id; returns null when no row exists.
    HyperVVirtualMachineStateMetadata stateMetadata =
      StateMetadataDatabaseClient.Where(x => x.AgentId, SelectionProvider.Is.EqualTo, agentId.ToString())
                                 .Select()
                                 .SingleOrDefault();

    return stateMetadata;
  }

  private IDatabaseClient<HyperVVirtualMachineStateMetadata> InitStateMetadataDatabaseClient()
  {
    // Every access to StateMetadataDatabaseClient happens while _lockObject is held, and Monitor
    // locks are reentrant, so the lock taken below on the same thread does not deadlock.
    var client = _databaseClientProvider.GetClient<HyperVVirtualMachineStateMetadata>(_baseConfigurationService);

    client.OpenConnection();
    try
    {
      // remove entries related to unexistent resources
      lock (_lockObject)
      {
        List<string> userHostAgentIds = _agentsProvider.HyperVVirtualMachineAgents.Select(x => x.Value.Descriptor.Id.ToString()).ToList();
        HyperVVirtualMachineStateMetadata[] storedAgentMetadata = client.SelectAll();
        for (int i = 0; i < storedAgentMetadata.Length; ++i)
        {
          HyperVVirtualMachineStateMetadata metadata = storedAgentMetadata[i];
          // Rows whose agent id matches none of the current Hyper-V VM agents are deleted; with no
          // VM agents at all, every row is removed.
          if (userHostAgentIds.All(x => metadata.AgentId != x))
          {
            client.Remove(metadata);
          }
        }
      }    
    }
    catch (SQLiteException)
    {
      //Discard SQLiteExceptions in case of invalid database file as we do not need
      //to persist data after reboot for this cache
      string connString = client.GetUnderlyingConnection().ConnectionString;
      // The database file path is taken from the connection string's DataSource; the file is
      // deleted and a new client is opened on an empty database.
      var builder = new SQLiteConnectionStringBuilder(connString);
      string filename = builder.DataSource;
      client.Dispose();
      Alphaleonis.Win32.Filesystem.File.Delete(filename);
      client = _databaseClientProvider.GetClient<HyperVVirtualMachineStateMetadata>(_baseConfigurationService);
      client.OpenConnection();
    }

    return client;
  }

  private readonly Lazy<IDatabaseClient<HyperVVirtualMachineStateMetadata>> _stateMetadataDatabaseClient;

  private IDatabaseClient<HyperVVirtualMachineStateMetadata> StateMetadataDatabaseClient
  {
    get
    {
      return _stateMetadataDatabaseClient.Value;
    }
  }

  private readonly IDatabaseClientProvider _databaseClientProvider = new DatabaseClientProvider();
  private readonly IConfigurationService _baseConfigurationService;
  /// <summary>
  /// One SingletonTask per agent id, created on the first GetStateMetadata call for that id.
  /// </summary>
  private readonly ConcurrentDictionary<Guid, SingletonTask<HyperVVirtualMachineStateMetadata>> _agentDescriptorMetadataTaskMap = new ConcurrentDictionary<Guid, SingletonTask<HyperVVirtualMachineStateMetadata>>();
  private readonly IAgentsProvider _agentsProvider;
  /// <summary>
  /// Guards the state metadata database and the creation of entries in the task map.
  /// </summary>
  private readonly object _lockObject = new object();
  private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
  private readonly TimeSpan _agentMetadataUpdatePeriod;
  }
}
