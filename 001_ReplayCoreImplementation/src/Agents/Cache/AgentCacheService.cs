namespace Replay.Core.Implementation.Agents.Cache
{
    using System;
    using System.Collections.Concurrent;
    using System.Globalization;
    using System.IO;
    using System.Runtime.Caching;
    using System.Runtime.Serialization;
    using System.Threading;

    using Common.Implementation.Utilities;

    using Contracts.Agents;
    using Contracts.Agents.Cache;
    using Contracts.Replication;
    using Contracts.Replication.Status;

    /// <summary>
    ///     Provides functions related to agent caching.
    /// </summary>
    public class AgentCacheService : IAgentCacheService
    {
        /// <summary>
        ///     Gets or updates different Core cached information objects.
        /// </summary>
        /// <param name="masterCoreId">Master Core ID.</param>
        /// <param name="createRemoteMasterCoreInfoFunc">Core information object creation function.</param>
        /// <returns>Core information object.</returns>
        public RemoteMasterCoreInfo GetOrUpdateRemoteMasterCoreInfo(Guid masterCoreId, Func<RemoteMasterCoreInfo> createRemoteMasterCoreInfoFunc)
        {
            // Every key lives in the shared MemoryCache.Default, so the key helpers give each kind
            // of entry its own prefix.
            string cacheKey = GetRemoteMasterCoreInfoCacheKey(masterCoreId);
            // A missing or expired entry yields null, which sends the call down the fetch path.
            var remoteMasterCoreInfo = MemoryCache.Default.Get(cacheKey) as RemoteMasterCoreInfo;
            if (remoteMasterCoreInfo == null)
            {
                //Concurrent Get/GetOrAdd for dictionary will work perfectly here because RemoteMasterCoreInfo objects count equals agent's master Cores count
                remoteMasterCoreInfo =
                    _getRemoteMasterCoreInfoTasks.GetOrAdd(masterCoreId, new SingletonTask<RemoteMasterCoreInfo>())
                                                 .Execute(createRemoteMasterCoreInfoFunc, CancellationToken.None);

                // A null result is thrown as an error and never cached, so the next call runs the
                // factory again.
                if (remoteMasterCoreInfo == null)
                {
                    throw new InvalidOperationException($"Failed to obtain remote master Core information. Core ID: {masterCoreId}");
                }

                // The expiry is absolute, so remote Core info is refetched at most a minute after
                // it was stored, however often it is read.
                DateTimeOffset expDate = DateTimeOffset.UtcNow.AddMinutes(1);
                MemoryCache.Default.Set(cacheKey, remoteMasterCoreInfo, expDate);
            }

            // Callers get a serialized copy, so changes they make never reach the cached instance
            // shared with other callers.
            return DeepCopy(remoteMasterCoreInfo);
        }

        /// <summary>
        ///     Gets or updates different Core cached information objects.
        /// </summary>
        /// <param name="slaveCoreId">Target Core ID.</param>
        /// <param name="createRemoteSlaveCoreInfoFunc">Core information object creation function.</param>
        /// <returns>Core information object.</returns>
        public RemoteSlaveCoreInfo GetOrUpdateRemoteSlaveCoreInfo(Guid slaveCoreId, Func<RemoteSlaveCoreInfo> createRemoteSlaveCoreInfoFunc)
        {
            string cacheKey = GetRemoteSlaveCoreInfoCacheKey(slaveCoreId);
            var remoteSlaveCoreInfo = MemoryCache.Default.Get(cacheKey) as RemoteSlaveCoreInfo;
            if (remoteSlaveCoreInfo == null)
            {
                // GetOrAdd builds a new SingletonTask on every miss even when one already exists
                // for this ID; the spare instance is simply dropped.
                remoteSlaveCoreInfo =
                    _getRemoteSlaveCoreInfoTasks.GetOrAdd(slaveCoreId, new SingletonTask<RemoteSlaveCoreInfo>())
                                                .Execute(createRemoteSlaveCoreInfoFunc, CancellationToken.None);

                if (remoteSlaveCoreInfo == null)
                {
                    throw new InvalidOperationException($"Failed to obtain remote slave Core information. Core ID: {slaveCoreId}");
                }

                DateTimeOffset expDate = DateTimeOffset.UtcNow.AddMinutes(1);
                MemoryCache.Default.Set(cacheKey, remoteSlaveCoreInfo, expDate);
            }

            return DeepCopy(remoteSlaveCoreInfo);
        }

        /// <summary>
        ///     Gets or updates different Core summary cached information objects.
        /// </summary>
        /// <param name="masterCoreId">Master Core ID.</param>
        /// <param name="createMasterCoreSummaryInfoFunc">Core information object creation function.</param>
        /// <returns>Core information object.</returns>
        public ReplicationCoreSummaryInfo GetOrUpdateRemoteMasterCoreSummaryInfo(Guid masterCoreId, Func<ReplicationCoreSummaryInfo> createMasterCoreSummaryInfoFunc)
        {
            string cacheKey = GetRemoteMaterCoreSummaryInfoCacheKey(masterCoreId);
            var remoteMasterCoreInfo = MemoryCache.Default.Get(cacheKey) as ReplicationCoreSummaryInfo;
            if (remoteMasterCoreInfo == null)
            {
                //Concurrent Get/GetOrAdd for dictionary will work perfectly here because RemoteMasterCoreInfo objects count equals agent's master Cores count
                remoteMasterCoreInfo =
                    _getRemoteMasterCoreSummaryInfoTasks.GetOrAdd(masterCoreId, new SingletonTask<ReplicationCoreSummaryInfo>())
                                                        .Execute(createMasterCoreSummaryInfoFunc, CancellationToken.None);

                if (remoteMasterCoreInfo == null)
                {
                    throw new InvalidOperationException($"Failed to obtain remote master Core summary information. Core ID: {masterCoreId}");
                }

                DateTimeOffset expDate = DateTimeOffset.UtcNow.AddMinutes(1);
                MemoryCache.Default.Set(cacheKey, remoteMasterCoreInfo, expDate);
            }

            return DeepCopy(remoteMasterCoreInfo);
        }

        /// <summary>
        ///     Gets or updates different Core summary cached information objects.
        /// </summary>
        /// <param name="slaveCoreId">Target Core ID.</param>
        /// <param name="createSlaveCoreSummaryInfoFunc">Core information object creation function.</param>
        /// <returns>Core information object.</returns>
        public ReplicationCoreSummaryInfo GetOrUpdateRemoteSlaveCoreSummaryInfo(Guid slaveCoreId, Func<ReplicationCoreSummaryInfo> createSlaveCoreSummaryInfoFunc)
        {
            // Master and slave summaries share one type, so this key uses its own prefix rather
            // than the type name. With a shared prefix, a Core ID present on both sides would read
            // the other side's summary.
            string cacheKey = GetRemoteSlaveCoreSummaryInfoCacheKey(slaveCoreId);
            var remoteSlaveCoreInfo = MemoryCache.Default.Get(cacheKey) as ReplicationCoreSummaryInfo;
            if (remoteSlaveCoreInfo == null)
            {
                remoteSlaveCoreInfo =
                    _getRemoteSlaveCoreSummaryInfoTasks.GetOrAdd(slaveCoreId, new SingletonTask<ReplicationCoreSummaryInfo>())
                                                       .Execute(createSlaveCoreSummaryInfoFunc, CancellationToken.None);

                if (remoteSlaveCoreInfo == null)
                {
                    throw new InvalidOperationException($"Failed to obtain remote slave Core summary information. Core ID: {slaveCoreId}");
                }

                DateTimeOffset expDate = DateTimeOffset.UtcNow.AddMinutes(1);
                MemoryCache.Default.Set(cacheKey, remoteSlaveCoreInfo, expDate);
            }

            return DeepCopy(remoteSlaveCoreInfo);
        }

        /// <summary>
        ///     Gets or updates different Agent information cached objects.
        /// </summary>
        /// <param name="agentId">Agent ID.</param>
        /// <param name="createAgentInfoFunc">Agent information object creation function.</param>
        /// <returns>Agent information object.</returns>
        public AgentInfo GetOrUpdateAgentInfo(Guid agentId, Func<AgentInfo> createAgentInfoFunc)
        {
            string cacheKey = GetAgentInfoCacheKey(agentId);
            var agentInfo = MemoryCache.Default.Get(cacheKey) as AgentInfo;
            if (agentInfo == null)
            {
                agentInfo = _getAgentInfoTasks.GetOrAdd(agentId, new SingletonTask<AgentInfo>())
                                              .Execute(createAgentInfoFunc, CancellationToken.None);

                if (agentInfo == null)
                {
                    throw new InvalidOperationException($"Failed to obtain Agent information. Agent ID: {agentId}");
                }

                // Agent info is kept for a day rather than a minute; UpdateAgentInfoCache and
                // RemoveAgentInfoFromCache are the ways to change it before then.
                DateTimeOffset expDate = DateTimeOffset.UtcNow.AddDays(1);
                MemoryCache.Default.Set(cacheKey, agentInfo, expDate);
            }

            return DeepCopy(agentInfo);
        }

        /// <summary>
        ///     Updates agent information cached object.
        /// </summary>
        /// <param name="agentId">Agent ID.</param>
        /// <param name="updateAgentInfoAction">Action that will be executed for cached agent information object.</param>
        /// <param name="updateConditionPredicate">Predicate that decides whether updateAgentInfoAction will be executed.</param>
        public void UpdateAgentInfoCache(Guid agentId, Action<AgentInfo> updateAgentInfoAction, Predicate<AgentInfo> updateConditionPredicate)
        {
            // Only the action is required; a null predicate means the update always runs.
            if (updateAgentInfoAction == null)
            {
                throw new ArgumentNullException(nameof(updateAgentInfoAction));
            }

            string cacheKey = GetAgentInfoCacheKey(agentId);
            var agentInfo = MemoryCache.Default.Get(cacheKey) as AgentInfo;
            // With nothing cached there is nothing to update, and no fetch is started here.
            if (agentInfo == null)
            {
                return;
            }

            if (updateConditionPredicate == null || updateConditionPredicate(agentInfo))
            {
                // This changes the cached instance in place; copies already handed out keep their
                // old values.
                updateAgentInfoAction(agentInfo);
                DateTimeOffset expDate = DateTimeOffset.UtcNow.AddDays(1);
                // Setting the entry again restarts the one-day expiry from now.
                MemoryCache.Default.Set(cacheKey, agentInfo, expDate);
            }
        }

        /// <summary>
        ///     Removes agent info cached object.
        /// </summary>
        /// <param name="agentId">Agent ID.</param>
        public void RemoveAgentInfoFromCache(Guid agentId)
        {
            string cacheKey = GetAgentInfoCacheKey(agentId);
            // Removing an absent key does nothing; the next GetOrUpdateAgentInfo call fetches the
            // data again.
            MemoryCache.Default.Remove(cacheKey);
        }

        /// <summary>
        ///     Gets agent info object cached key.
        /// </summary>
        /// <param name="agentId">Agent ID.</param>
        /// <returns>Cached object key.</returns>
        private static string GetAgentInfoCacheKey(Guid agentId)
        {
            // The key is the prefix followed by the ID in hyphenated form, for example "AgenInfo_"
            // plus a 36-character GUID.
            return string.Format(CultureInfo.InvariantCulture, "AgenInfo_{0}", agentId);
        }

        /// <summary>
        ///     Gets Core info object cached key.
        /// </summary>
        /// <param name="masterId">Master Core ID.</param>
        /// <returns>Cached object key.</returns>
        private static string GetRemoteMasterCoreInfoCacheKey(Guid masterId)
        {
            // The prefix is the type name, so renaming RemoteMasterCoreInfo changes this key, e.g.
            // "RemoteMasterCoreInfo_" followed by the ID.
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", typeof(RemoteMasterCoreInfo).Name, masterId);
        }

        /// <summary>
        ///     Gets Core summary info object cached key.
        /// </summary>
        /// <param name="masterId">Master Core ID.</param>
        /// <returns>Cached object key.</returns>
        private static string GetRemoteMaterCoreSummaryInfoCacheKey(Guid masterId)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", typeof(ReplicationCoreSummaryInfo).Name, masterId);
        }

        /// <summary>
        ///     Gets Core summary info object cached key.
        /// </summary>
        /// <param name="slaveCoreId">Target Core ID.</param>
        /// <returns>Cached object key.</returns>
        private static string GetRemoteSlaveCoreSummaryInfoCacheKey(Guid slaveCoreId)
        {
            return string.Format(CultureInfo.InvariantCulture, "SlaveCoreSummaryInfo_{0}", slaveCoreId);
        }

        /// <summary>
        ///     Gets Core info object cached key.
        /// </summary>
        /// <param name="slaveCoreId">Target Core ID.</param>
        /// <returns>Cached object key.</returns>
        private static string GetRemoteSlaveCoreInfoCacheKey(Guid slaveCoreId)
        {
            return string.Format(CultureInfo.InvariantCulture, "SlaveCoreInfo_{0}", slaveCoreId);
        }

        /// <summary>
        /// This is a round trip through DataContractSerializer for the declared type T. T must be
        /// serializable by it, and an object of a type derived from T fails unless that type is
        /// declared as known.
        /// </summary>
        private static T DeepCopy<T>(T obj) where T : class
        {
            if (obj == null)
            {
                return default(T);
            }

            using (var memStream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(typeof(T));
                serializer.WriteObject(memStream, obj);
                // Rewind so reading starts at the written data rather than at the end of the
                // stream.
                memStream.Position = 0;

                return (T)serializer.ReadObject(memStream);
            }
        }

        /// <summary>
        /// Entries are added per ID and never removed, so each dictionary grows with the number of
        /// distinct IDs seen.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SingletonTask<RemoteSlaveCoreInfo>> _getRemoteSlaveCoreInfoTasks =
            new ConcurrentDictionary<Guid, SingletonTask<RemoteSlaveCoreInfo>>();

        private readonly ConcurrentDictionary<Guid, SingletonTask<RemoteMasterCoreInfo>> _getRemoteMasterCoreInfoTasks =
            new ConcurrentDictionary<Guid, SingletonTask<RemoteMasterCoreInfo>>();

        private readonly ConcurrentDictionary<Guid, SingletonTask<ReplicationCoreSummaryInfo>> _getRemoteMasterCoreSummaryInfoTasks =
            new ConcurrentDictionary<Guid, SingletonTask<ReplicationCoreSummaryInfo>>();

        private readonly ConcurrentDictionary<Guid, SingletonTask<ReplicationCoreSummaryInfo>> _getRemoteSlaveCoreSummaryInfoTasks =
            new ConcurrentDictionary<Guid, SingletonTask<ReplicationCoreSummaryInfo>>();

        private readonly ConcurrentDictionary<Guid, SingletonTask<AgentInfo>> _getAgentInfoTasks =
            new ConcurrentDictionary<Guid, SingletonTask<AgentInfo>>();
    }
}
