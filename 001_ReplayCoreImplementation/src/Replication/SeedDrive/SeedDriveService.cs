/*
 * Manages seed drives for replication: it validates and queues backup jobs that copy agents'
 * recovery points onto a seed drive, and restore jobs that consume a seed drive on the targeted
 * slave core. It keeps a persisted list of outstanding seed drives, where each summary holds
 * per-agent entries and the slave core ids it targets. It prunes that list when an agent is
 * removed, when drives are abandoned, or when a slave core reports consumed drives. Each
 * state-changing method reads the configuration, mutates it and writes it back. Abandoning also
 * rewinds each agent's last replicated recovery point timestamp to the drive's earliest recovery
 * point and raises an event.
 */
namespace Replay.Core.Implementation.Replication.SeedDrive
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Replay.Common.Contracts;
    using Replay.Common.Contracts.ApplicationId;
    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.Backup.Locations;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions.Replication.SeedDrive;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Replication.SeedDrive;
    using Replay.Core.Implementation.Backup;
    using Replay.Core.Implementation.Diagnostics;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Contracts.Services;
    using Replay.ServiceHost.Implementation.Services;

    /// <summary>
    /// Implements logic of <see cref="ISeedDriveService"/>.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "it's ok")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "No sense to override the base class Dispose.")]
    public class SeedDriveService : ConfigurableService<SeedDrivesConfiguration>, ISeedDriveService
    {
        /// <summary>
        /// Name of configuration.
        /// </summary>
        public const string ServiceConfigurationName = "SeedDriveService";

        /// <summary>
        /// Collaborators injected through the constructor; none is reassigned after construction.
        /// </summary>
        private readonly IRemoteCoresProvider _remoteCoresProvider;
        private readonly IApplicationIdService _coreIdService;
        private readonly ICoreReplicationClientFactory _coreReplicationClientFactory;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IAgentsProvider _agentProvider;
        private readonly IBackupHelper _backupHelper;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IEventGenerator _eventGenerator;

        /// <summary>
        /// One logger shared by every instance of the service.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="SeedDriveService"/> class.
        /// </summary>
        /// <param name="configurationService">Reference to configuration service.</param>
        /// <param name="coreIdService">Reference to application id service.</param>
        /// <param name="remoteCoresProvider">Reference to remote cores provider.</param>
        /// <param name="coreReplicationClientFactory">Reference to core replication client factory.</param>
        /// <param name="backgroundJobService">Reference to background job service.</param>
        /// <param name="agentProvider">Reference to agents provider.</param>
        /// <param name="backupHelper">Reference to backup helper.</param>
        /// <param name="whiteLabelingService">Reference to white labeling service.</param>
        /// <param name="eventGenerator">Reference to event generator service.</param>
        public SeedDriveService(
            IConfigurationService configurationService,
            IApplicationIdService coreIdService,
            IRemoteCoresProvider remoteCoresProvider,
            ICoreReplicationClientFactory coreReplicationClientFactory,
            IBackgroundJobService backgroundJobService,
            IAgentsProvider agentProvider,
            IBackupHelper backupHelper,
            IWhiteLabelingService whiteLabelingService,
            IEventGenerator eventGenerator)
            : base(configurationService.OpenChildNamespace("Replication"), ServiceConfigurationName, true)
        {
            // Dependencies are stored without null checks, so a missing one surfaces only when a
            // method that uses it runs.
            _remoteCoresProvider = remoteCoresProvider;
            _coreIdService = coreIdService;
            _coreReplicationClientFactory = coreReplicationClientFactory;
            _backgroundJobService = backgroundJobService;
            _agentProvider = agentProvider;
            _whiteLabelingService = whiteLabelingService;
            _eventGenerator = eventGenerator;
            _backupHelper = backupHelper;
        }

        /// <summary>
        /// Returns the queued job id, or Guid.Empty when no agent in the request is left to copy.
        /// </summary>
        public Guid CopyToSeedDrive(BackupJobRequest request)
        {
            // Only requests flagged as seed drive copies are accepted; others fail before anything
            // is queued.
            if (!request.IsSeedDrive)
            {
                throw new ArgumentException(ReplicationLocalization.DidnConfigureAsSeedDriveCopyRequest, nameof(request));
            }

            // Mutates the caller's request by dropping agents that have zero recovery points.
            CleanRequestFromAgentsWithoutRecoveryPoints(request);
            // For example, a request with two agents that both lack recovery points raises one
            // event naming both, and returns Guid.Empty without queuing a job.
            if (request.AgentIds.Count == 0)
            {
                return Guid.Empty;
            }

            var job = _backgroundJobService.PushJobToStart(request);
            return job.Id;
        }

        /// <summary>
        /// Validates that the request targets this core and that every agent is already replicated
        /// here, then queues the restore job.
        /// </summary>
        public Guid ConsumeSeedDrive(RestoreJobRequest request)
        {
            // A seed drive can only be consumed by the slave core whose id it carries; any other
            // core rejects it before touching the request.
            if (request.SlaveCoreId != _coreIdService.CoreId)
            {
                var ex = new InvalidOperationException(ReplicationLocalization.SeedDriveHasToBeConsumableOnlyByTheSlaveCoreItIsTargetingTo);
                _logger.Error("Seed drive has to be consumable only by the Slave Core it is targeting to. Current seed drive targeted for the core '{0}'.", request.SlaveCoreId);
                throw ex;
            }

            // When the caller supplied no repositories, they are resolved from the agent ids
            // through the backup helper. This mutates the request.
            if (!request.AgentsRepositoriesForRestore.Any())
            {
                request.AgentsRepositoriesForRestore = _backupHelper.GetAgentsRepositoriesForRestore(request.AgentIds);
            }

            // The first agent not found among replicated agents aborts the call, so no job is
            // queued for a partially valid request.
            foreach (var agentId in request.AgentIds)
            {
                bool isAgentPresent = _agentProvider.ReplicatedAgents.TryGetValue(agentId, out var agent);

                if (!isAgentPresent)
                {
                    // The message names the white-labeled agent product, not the missing agent id.
                    var message = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.RequestToConsumeSeedDriveContainsAgentThatHasNotBeenAddedToReplication, _whiteLabelingService.WhiteLabelingInfo.AgentProductName);
                    _logger.Error(ReplicationLocalization.RequestToConsumeSeedDriveContainsAgentThatHasNotBeenAddedToReplication, _whiteLabelingService.WhiteLabelingInfo.AgentProductName);
                    throw new InvalidOperationException(message);
                }
            }

            var job = _backgroundJobService.PushJobToStart(request);
            return job.Id;
        }

        /// <summary>
        /// Rebuilds the outstanding list without the agent's entries, and drops summaries left with
        /// no agents.
        /// </summary>
        public void RemoveAgentFromSeedDrives(Guid agentId)
        {
            _logger.Debug("Removing agent with id '{0}' from seed drives.", agentId);
            var configuration = ReadConfiguration();

            configuration.OutstandingSeedDrives = configuration.OutstandingSeedDrives.Aggregate(
                new SeedDrivesSummaryCollection(),
                (collection, seedDriveSummary) =>
                {
                    // Removal happens on the existing summary's own agent list, so kept summaries
                    // carry the change into the written configuration.
                    var agentSeedDrivesInfo = seedDriveSummary.AgentSeedDrivesInfo;
                    var agentSeedDriveInfoToRemove = agentSeedDrivesInfo.FirstOrDefault(x => x.AgentId == agentId);
                    if (agentSeedDriveInfoToRemove != null)
                    {
                        agentSeedDrivesInfo.Remove(agentSeedDriveInfoToRemove);
                    }

                    // For example, a summary with agents A and B keeps only B when A is removed,
                    // while a summary holding only A is dropped. A summary that was already empty
                    // is dropped too.
                    if (agentSeedDrivesInfo.Count != 0)
                    {
                        collection.Add(seedDriveSummary);
                    }

                    return collection;
                });

            // Written back even when the agent appeared on no drive.
            WriteConfiguration(configuration);
            _logger.Debug("Agent with id '{0}' was removed from seed drives successfully.", agentId);
        }

        /// <summary>
        /// Removes one outstanding seed drive after rewinding the affected agents' replication
        /// timestamps, then raises an abandoned event naming all its slave cores.
        /// </summary>
        public void AbandonOutstandingSeedDrive(Guid seedDriveId)
        {
            _logger.Debug("Abandoning outstanding seed drive with id '{0}'.", seedDriveId);
            var configuration = ReadConfiguration();

            var seedDriveSummaryToRemove = configuration.OutstandingSeedDrives.FirstOrDefault(x => x.Id == seedDriveId);
            // An unknown id fails with ArgumentException before the configuration or any agent
            // settings are changed.
            if (seedDriveSummaryToRemove == null)
            {
                var ex = new ArgumentException(SafeFormatter.Format(
                    ReplicationLocalization.Culture,
                    ReplicationLocalization.CannotAbandonSeedDriveSeedDriveWithIdDoesnExists,
                    seedDriveId));
                _logger.ErrorException(ex, "Error abandoning seed drive with id '{0}'.", seedDriveId);
                throw ex;
            }

            // Runs before removal, while the summary still lists the agents and slave cores whose
            // timestamps must be reset.
            FixLastReplicatedRecoveryPointTimestamp(seedDriveSummaryToRemove);

            configuration.OutstandingSeedDrives.Remove(seedDriveSummaryToRemove);
            WriteConfiguration(configuration);

            _logger.Debug("Seed drive with id '{0}' was abandoned successfully", seedDriveId);

            // Slave core display names are resolved lazily, inside string.Join, and joined with ",
            // " for the event details.
            var allSlaveCoreNames = seedDriveSummaryToRemove.SlaveCoreIds.Select(id => _remoteCoresProvider.AllSlaveCores[id].DisplayName);

            _eventGenerator.GenerateEvent<SeedDriveAbandonedEvent, SeedDriveEventDetailsInfo>(
                new SeedDriveEventDetailsInfo(seedDriveId, string.Join(", ", allSlaveCoreNames)));
        }

        /// <summary>
        /// Abandons every outstanding drive that references the slave core. Drives shared with
        /// other slave cores only lose this core's id. Unknown ids are reported after the rest are
        /// processed.
        /// </summary>
        public void AbandonOutstandingSeedDrivesForSlaveCore(Guid slaveCoreId)
        {
            // Resolved once up front, and used as the slave core name in every event raised below.
            var slaveCoreName = _remoteCoresProvider.AllSlaveCores[slaveCoreId].DisplayName;
            var faults = string.Empty;

            _logger.Debug("Abandoning outstanding seed drives for slave core with id '{0}'", slaveCoreId);
            var configuration = ReadConfiguration();

            // Ids are materialized into a list first, so removing summaries from
            // OutstandingSeedDrives inside the loop does not disturb the sequence being iterated.
            var seedDrivesToBeAbondedForSlaveCore = configuration.OutstandingSeedDrives.Where(x => x.SlaveCoreIds.Contains(slaveCoreId)).Select(x => x.Id).ToList();
            if (!seedDrivesToBeAbondedForSlaveCore.Any())
            {
                _logger.Debug("Slave core with id '{0}' doesn't have seed drives", slaveCoreId);
                return;
            }

            foreach (var seedDriveId in seedDrivesToBeAbondedForSlaveCore)
            {
                var id = seedDriveId;
                _logger.Debug("Abandoning outstanding seed drive with id '{0}'", id);
                // Each drive is looked up again by id; one that cannot be found is recorded in
                // faults and skipped.
                var seedDriveSummaryToRemove = configuration.OutstandingSeedDrives.FirstOrDefault(x => x.Id == id);
                if (seedDriveSummaryToRemove == null)
                {
                    // Two missing ids a and b build " 'a', 'b',", which TrimEnd later turns into "
                    // 'a', 'b'".
                    faults += string.Format(CultureInfo.InvariantCulture, " '{0}',", id);
                    continue;
                }

                // Timestamps are rewound for all slave cores on the summary, including the other
                // cores of a shared drive.
                FixLastReplicatedRecoveryPointTimestamp(seedDriveSummaryToRemove);

                // Only a drive whose sole target is this slave core is removed outright.
                if (seedDriveSummaryToRemove.SlaveCoreIds.Count == 1)
                {
                    configuration.OutstandingSeedDrives.Remove(seedDriveSummaryToRemove);
                    _logger.Debug("Seed drive with id '{0}' was abandoned successfully", id);
                }
                else
                {
                    seedDriveSummaryToRemove.SlaveCoreIds.Remove(slaveCoreId);
                    _logger.Debug(
                        "Seed drive with id '{0}' was not abandoned because it references multiple slave cores. Just removing reference in summary to slave core {1}.",
                        id,
                        slaveCoreId);
                }
            }

            // The configuration is written once after the loop. Events are then raised for every
            // collected id, including ids recorded as faults.
            WriteConfiguration(configuration);
            seedDrivesToBeAbondedForSlaveCore.ForEach(
                seedDriveId => _eventGenerator.GenerateEvent<SeedDriveAbandonedEvent, SeedDriveEventDetailsInfo>(
                    new SeedDriveEventDetailsInfo(seedDriveId, slaveCoreName)));

            // Missing ids are reported only after the configuration has been saved and events have
            // been raised, so the other drives stay abandoned.
            if (!string.IsNullOrEmpty(faults))
            {
                var ex = new ArgumentException(SafeFormatter.Format(
                    ReplicationLocalization.Culture,
                    ReplicationLocalization.CannotAbandonSeedDrivesSeedDrivesWithIdsDonExist,
                    faults.TrimEnd(new[] { ',' })));
                _logger.ErrorException(ex, "Error abandoning seed drives");
                throw ex;
            }
        }

        /// <summary>
        /// Returns the most recently created entry for the agent among drives targeting the slave
        /// core, or null when there is none.
        /// </summary>
        public AgentSeedDriveInfo GetAgentLatestSeedDriveInfo(Guid agentId, Guid slaveCoreId)
        {
            _logger.Debug("Getting latest seed drive info for agent with id '{0}' from slave core with id '{1}.'", agentId, slaveCoreId);
            var outstandingSeedDrives = ReadConfiguration().OutstandingSeedDrives;
            var agentDrives = outstandingSeedDrives.Where(sd => sd.SlaveCoreIds.Contains(slaveCoreId))
                .SelectMany(sd => sd.AgentSeedDrivesInfo)
                .Where(x => x.AgentId == agentId).ToList();
            if (agentDrives.Any())
            {
                // OrderByDescending is stable, so on equal timestamps the entry met first in
                // configuration order wins.
                var latest = agentDrives.OrderByDescending(x => x.UtcCreatedTimestamp).First();
                _logger.Debug("Found {0} outstanding seed drives for agent with id '{1}'. Latest one was created on {2}", agentDrives.Count(), agentId, latest.UtcCreatedTimestamp);
                return latest;
            }

            _logger.Debug("There is no outstanding seed drives for agent with id '{0}' from slave core with id '{1}.", agentId, slaveCoreId);
            return null;
        }

        /// <summary>
        /// Collects the agent's entries from every outstanding drive, regardless of which slave
        /// cores the drives target.
        /// </summary>
        public AgentSeedDrivesInfoCollection GetAgentOutstandingSeedDrives(Guid agentId)
        {
            var collection = new AgentSeedDrivesInfoCollection();
            var outstandingSeedDrives = ReadConfiguration().OutstandingSeedDrives;
            var agentDrives = outstandingSeedDrives.SelectMany(sd => sd.AgentSeedDrivesInfo).Where(x => x.AgentId == agentId);
            foreach (var agentDrive in agentDrives)
            {
                collection.Add(agentDrive);
            }

            return collection;
        }

        /// <summary>
        /// Returns, as Guid strings, the ids of consumed seed drives that contain the agent.
        /// GetOutstandingSeedDrivesToConsume parses such strings back with new Guid.
        /// </summary>
        public ConsumedSeedDrivesCollection HandleGetConsumedSeedDrives(Guid agentId)
        {
            _logger.Debug("Getting consumed seed drives for an agent with id '{0}'", agentId);
            var consumedSeedDrives = new ConsumedSeedDrivesCollection();
            var idsOfConsumedSeedDrives = ReadConfiguration().ConsumedSeedDrives.Where(consumedDrive => consumedDrive.AgentSeedDrivesInfo.Any(x => x.AgentId == agentId));

            foreach (var idOfConsumedSeedDrive in idsOfConsumedSeedDrives)
            {
                consumedSeedDrives.Add(idOfConsumedSeedDrive.Id.ToString());
            }

            _logger.Debug("There are {0} consumed seed drives for agent with id {1}", consumedSeedDrives.Count, agentId);
            return consumedSeedDrives;
        }

        /// <summary>
        /// Synchronizes against each slave core in the agent's replication settings, in order; the
        /// first failure propagates and skips the remaining cores.
        /// </summary>
        public void SyncSeedDrives(Guid agentId)
        {
            // The indexer lookup expects the agent to be known to this core.
            var agentReplicationSettings = _agentProvider.AllKnownAgents[agentId].Configuration.ReplicationSettings.Get();

            if (!agentReplicationSettings.AgentRemoteSlaveCoreSettings.Any())
            {
                return;
            }

            var slaveCoreIdsToSynchronizeSeedDrives = agentReplicationSettings.AgentRemoteSlaveCoreSettings.Select(x => x.RemoteSlaveCoreId).ToList();

            slaveCoreIdsToSynchronizeSeedDrives.ForEach(x => SyncSeedDrives(agentId, x));
        }

        /// <summary>
        /// Fetches the slave core's consumed drive ids for the agent, then removes the matching and
        /// older outstanding entries, and saves the configuration.
        /// </summary>
        public void SyncSeedDrives(Guid agentId, Guid slaveCoreId)
        {
            try
            {
                _logger.Debug("Synchronizing lists of outstanding and consumed seed drives for remote slave agent with id '{0}'", agentId);

                var uri = _remoteCoresProvider.AllSlaveCores[slaveCoreId].Uri;

                _logger.Debug("Getting lists of consumed seed drives from remote slave agent with id '{0}'", agentId);
                var consumedSeedDrives = _coreReplicationClientFactory.Create(uri).GetConsumedSeedDrives(agentId);

                var configuration = ReadConfiguration();
                var outstandingSeedDrives = configuration.OutstandingSeedDrives;
                // Selection and removal both work on the same configuration object, which is then
                // written as a whole.
                var outstandingSeedDrivesToConsume = GetOutstandingSeedDrivesToConsume(consumedSeedDrives, outstandingSeedDrives, agentId);

                RemoveConsumedSeedDrives(outstandingSeedDrives, outstandingSeedDrivesToConsume, agentId);
                WriteConfiguration(configuration);
            }
            catch (Exception e)
            {
                // Any failure, including a lookup of an unknown slave core or the remote call, is
                // wrapped in SeedDrivesSynchronizationException. A failure before the write leaves
                // the stored configuration unchanged.
                var faultDetail = ExceptionBeautifier.CreateServerErrorForException(e);
                var ex = new SeedDrivesSynchronizationException(faultDetail.Detail, e);
                _logger.ErrorException(ex, "Seed drives synchronization failed");
                throw ex;
            }
        }

        /// <summary>
        /// Returns the first manifest created by the given core that lists at least one replicated
        /// agent targeting this core as its slave.
        /// </summary>
        public BackupManifest GetSeedDriveManifest(Guid coreId, BackupLocation location)
        {
            _logger.Debug("Getting seed drive manifest for core with id '{0}' from location '{1}.'", coreId, location.Path);

            var manifests = _backupHelper.GetBackupManifests(location);

            // Separate errors distinguish a location with no manifests at all from one whose
            // manifests do not match.
            if (manifests == null || !manifests.Any())
            {
                var message = SafeFormatter.Format(
                    ReplicationLocalization.Culture,
                    ReplicationLocalization.ManifestsNotFound,
                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName);
                var ex = new SeedDriveManifestNotFoundException(message);
                _logger.Error("No manifests have been found in specified location.");
                throw ex;
            }

            // This core's own id serves as the slave core id that the manifest must reference.
            var slaveCoreId = _coreIdService.CoreId;

            var manifest = manifests.Where(m => m.Info != null && m.Info.CoreId == coreId)
                                    .FirstOrDefault(m => m.Agents != null && m.Agents.Any(
                                                             a => a is ReplicatedBackupAgent
                                                                  && ((ReplicatedBackupAgent)a).SlaveCores.Any(x => x.SlaveCoreId == slaveCoreId)));
            if (manifest == null)
            {
                var message = SafeFormatter.Format(
                    ReplicationLocalization.Culture,
                    ReplicationLocalization.SeedDriveNotFound,
                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName);
                var ex = new SeedDriveManifestNotFoundException(message);
                _logger.Error("None of the found manifests are correspond to the specified core.");
                throw ex;
            }

            return manifest;
        }

        /// <summary>
        /// Runs verification on a task bounded by timeout milliseconds; a CancellationTokenSource
        /// built with that delay cancels the token once it elapses.
        /// </summary>
        public void VerifySeedDriveConsistency(BackupLocation location, int timeout)
        {
            var isCanceled = false;
            var tokenSource = new CancellationTokenSource(timeout);

            var task = Task.Factory.StartNew(
                () =>
                    {
                        var manifests = _backupHelper.GetBackupManifests(location);
                        if (manifests == null || !manifests.Any())
                        {
                            var message = SafeFormatter.Format(
                                ReplicationLocalization.Culture,
                                ReplicationLocalization.ManifestsNotFound,
                                _whiteLabelingService.WhiteLabelingInfo.CoreProductName);
                            var ex = new SeedDriveManifestNotFoundException(message);
                            _logger.Error("No manifests have been found in specified location.");
                            throw ex;
                        }

                        // Checked after the possibly slow manifest read, so an expired timeout
                        // stops work before verification begins; the same token is passed on into
                        // verification.
                        tokenSource.Token.ThrowIfCancellationRequested();

                        _logger.Debug("Verifying seed drive location '{0}'", location.Path);
                        _backupHelper.VerifyRestoreLocation(location, true, tokenSource.Token, manifests);
                    },
                tokenSource.Token);

            try
            {
                // Waiting with the token returns as soon as the token is cancelled, even while the
                // task is still running. The task itself stops only where it checks the token.
                task.Wait(tokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                isCanceled = true;
            }
            catch (AggregateException ae)
            {
                // Cancellation observed inside the task arrives wrapped in AggregateException and
                // is treated the same as a timeout; any other inner exception is rethrown
                // unwrapped.
                isCanceled = ae.InnerException is OperationCanceledException;
                if (ae.InnerException == null)
                    throw;

                if (!isCanceled)
                {
                    throw ae.InnerException;
                }
            }

            // Both cancellation paths end here and are reported as TimeoutException carrying the
            // timeout value.
            if (isCanceled)
            {
                _logger.Debug("Verification of seed drive consistency timed out after {0} milliseconds", timeout);
                var message = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.SeedDriveVerificationTimedOut, timeout);
                throw new TimeoutException(message);
            }
        }

        /// <summary>
        /// Nothing reacts to configuration changes, because each method reads the configuration
        /// itself when it runs.
        /// </summary>
        protected override void ApplyConfiguration(SeedDrivesConfiguration oldConfiguration, SeedDrivesConfiguration newConfiguration)
        {
            return;
        }

        /// <summary>
        /// For each consumed drive id that matches an outstanding drive containing the agent,
        /// selects every outstanding drive for that agent created no later than the consumed one.
        /// </summary>
        private static ICollection<SeedDriveSummary> GetOutstandingSeedDrivesToConsume(
            ConsumedSeedDrivesCollection consumedSeedDrives,
            SeedDrivesSummaryCollection outstandingSeedDrives,
            Guid agentId)
        {
            ICollection<SeedDriveSummary> result = new Collection<SeedDriveSummary>();

            _logger.Debug("Updating list of outstanding seed drives for agent with id '{0}'", agentId);
            foreach (var consumedId in consumedSeedDrives.Select(x => new Guid(x)))
            {
                // Lazily evaluated, so each later use enumerates the outstanding drives again.
                var relatedOutstandingDrives = outstandingSeedDrives.Where(x => x.AgentSeedDrivesInfo.Any(y => y.AgentId == agentId));
                var outstandingDriveToHandle = relatedOutstandingDrives.FirstOrDefault(x => x.Id == consumedId);
                if (outstandingDriveToHandle == null)
                {
                    continue;
                }

                // The drive was filtered to contain the agent, so an entry is found here; its
                // creation time becomes the cutoff.
                var consumedDate = outstandingDriveToHandle.AgentSeedDrivesInfo.FirstOrDefault(x => x.AgentId == agentId).UtcCreatedTimestamp;

                foreach (var drive in relatedOutstandingDrives)
                {
                    // With agent entries created at 10, 20 and 30 and the drive at 20 consumed,
                    // the drives at 10 and 20 are selected and the one at 30 remains outstanding.
                    // A drive can be added more than once when several consumed ids cover it.
                    if (drive.AgentSeedDrivesInfo.First(x => x.AgentId == agentId).UtcCreatedTimestamp <= consumedDate)
                    {
                        result.Add(drive);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Removes the agent's entry from each selected drive, and drops drives left with no agents
        /// from the outstanding list.
        /// </summary>
        private static void RemoveConsumedSeedDrives(
            SeedDrivesSummaryCollection outstandingSeedDrives,
            ICollection<SeedDriveSummary> outstandingDrivesToConsume,
            Guid agentId)
        {
            // The Where filter is evaluated as each item is reached, so a duplicate drive whose
            // agent entry was already removed is skipped.
            foreach (var consumedDrive in outstandingDrivesToConsume.Where(x => x.AgentSeedDrivesInfo.Any(y => y.AgentId == agentId)))
            {
                _logger.Debug("Seed drive with id '{0}' for agent with id '{1}' was consumed", consumedDrive.Id, agentId);
                var agentSeedDriveInfoToRemove = consumedDrive.AgentSeedDrivesInfo.First(x => x.AgentId == agentId);
                consumedDrive.AgentSeedDrivesInfo.Remove(agentSeedDriveInfoToRemove);

                if (consumedDrive.AgentSeedDrivesInfo.Count == 0)
                {
                    _logger.Debug("Seed drive with id '{0}' was fully consumed and will be removed from the list of outstanding seed drives", consumedDrive.Id);
                    // Mutates the configuration's list in place; the caller persists it with
                    // WriteConfiguration.
                    outstandingSeedDrives.Remove(consumedDrive);
                }
            }
        }

        /// <summary>
        /// Removes from the request every agent whose recovery point count is zero, and raises one
        /// event listing their display names.
        /// </summary>
        private void CleanRequestFromAgentsWithoutRecoveryPoints(BackupJobRequest request)
        {
            // Info is fetched for every known agent, not only for the agents named in the request.
            var agentsIdsWithoutRecoveryPoints = _agentProvider.AllKnownAgents.Values.Select(x => x.GetInfo()).Where(a => a.RecoveryPointsInfo.RecoveryPointCount == default(uint)).ToList();
            var agentsToGenerateEvent = new System.Collections.Generic.List<AgentInfo>();
            foreach (var agentWithoutRecoveryPoint in agentsIdsWithoutRecoveryPoints)
            {
                if (request.AgentIds.Contains(agentWithoutRecoveryPoint.Id))
                {
                    request.AgentIds.Remove(agentWithoutRecoveryPoint.Id);
                    agentsToGenerateEvent.Add(agentWithoutRecoveryPoint);
                }
            }

            // No event is raised when every requested agent has recovery points.
            if (agentsToGenerateEvent.Any())
            {
                _eventGenerator.GenerateEvent<SeedDriveAgentsWithoutRecoveryPointsEvent, SeedDriveNoRecoveryPointAgentsEventDetailsInfo>(
                    new SeedDriveNoRecoveryPointAgentsEventDetailsInfo(string.Join(", ", agentsToGenerateEvent.Select(x => x.DisplayName))));
            }
        }

        /// <summary>
        /// For each known agent on the drive, sets the last replicated recovery point timestamp of
        /// every slave core the drive targets to the earliest recovery point timestamp recorded on
        /// the drive.
        /// </summary>
        private void FixLastReplicatedRecoveryPointTimestamp(SeedDriveSummary seedDriveSummary)
        {
            foreach (var agentSeedDriveInfo in seedDriveSummary.AgentSeedDrivesInfo)
            {
                // Agents no longer known to this core are skipped, so their drive entries change
                // no settings.
                if (!_agentProvider.AllKnownAgents.ContainsKey(agentSeedDriveInfo.AgentId))
                {
                    _logger.Debug("Skip fixing last replicated recovery point timestamp for {0} agent, since it doesn't exist", agentSeedDriveInfo.AgentId);
                    continue;
                }

                var agentReplicationSettings = _agentProvider.AllKnownAgents[agentSeedDriveInfo.AgentId].Configuration.ReplicationSettings.Get();

                var relevantAgentRemoteSlaveCoresSettings = agentReplicationSettings.AgentRemoteSlaveCoreSettings.Where(
                    x => seedDriveSummary.SlaveCoreIds.Contains(x.RemoteSlaveCoreId));
                foreach (var agentRemoteSlaveCoreSetting in relevantAgentRemoteSlaveCoresSettings)
                {
                    agentRemoteSlaveCoreSetting.LastReplicatedRecoveryPointTimestamp = agentSeedDriveInfo.UtcEarliestRecoveryPointTimestamp;
                }

                // The modified settings are passed back through Set once per agent, after all
                // matching slave core entries are updated.
                _agentProvider.AllKnownAgents[agentSeedDriveInfo.AgentId].Configuration.ReplicationSettings.Set(agentReplicationSettings);
            }
        }
    }
}
