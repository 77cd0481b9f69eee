/*
 * Keeps a priority-ordered queue of export jobs and a list of cloud virtual machine deploy jobs.
 * It starts exports up to the configured concurrency limit, with at most one running export per
 * agent. Each new export request is checked against queued exports and deploys for clashing disk
 * locations, then either merged into a matching queued entry or inserted by priority. An export
 * can carry a deploy that is started only when the export finishes. Entries report back through
 * ExportQueueEntryCompleted and DeployQueueEntryCompleted, which remove them and start the next
 * waiting export. All queue state is shared under one reentrant reader-writer lock, and
 * agent-deletion, certificate-deletion and repository-maintenance events feed back into the same
 * queues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Cloud.Deployment.Certificate;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Cloud;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Owns the export and deploy queues. The factory receives this instance when it creates each
    /// entry, and entries call back into it when they finish.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "need to refactor")]
    public sealed class ExportQueueService : ConfigurableService<ExportQueueServiceConfiguration>, IExportQueueService
    {
        private readonly IAgentsProvider _agentProvider;
        private readonly IAgentsServiceEventsProvider _agentsServiceEventsProvider;
        private readonly ICloudVirtualMachineDeploymentValidationHelper _cloudVirtualMachineDeploymentValidationHelper;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IAgentNameSelector _agentNameSelector;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IExportQueueEntryFactory _exportQueueEntryFactory;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
        /// <summary>
        /// Export entries, waiting and in progress alike, kept in ascending Priority order by
        /// EnqueueExportEntry. Every read and change of this list happens under _lock.
        /// </summary>
        private readonly List<IExportQueueEntry> _exportQueue;
        /// <summary>
        /// Holds standalone deploys and deploys linked to an export. A linked deploy is added when
        /// its export is queued and stays here until DeployQueueEntryCompleted or a cancel path
        /// removes it.
        /// </summary>
        private readonly List<IDeployQueueEntry> _deployQueue;
        /// <summary>
        /// Taken from the services container. EnqueueExport, EnqueueExportWithDeploy and
        /// EnqueueDeploy throw OperationCanceledException once shutdown has been requested.
        /// </summary>
        private readonly CancellationToken _shutdownCancellationToken;
        /// <summary>
        /// Guards both queues and the link map. Recursion is allowed, so a thread that already
        /// holds the lock can enter it again.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Maps an export entry to the deploy that must follow it. ExportQueueEntryCompleted starts
        /// or cancels that deploy, depending on the export's final status, and then drops the link.
        /// </summary>
        private readonly Dictionary<IExportQueueEntry, IDeployQueueEntry> _exportWithDeployQueueEntries = new Dictionary<IExportQueueEntry, IDeployQueueEntry>();
        /// <summary>
        /// Repositories that already have a RepositoryMaintained handler, so only one is added per repository.
        /// </summary>
        private readonly HashSet<Guid> _repositoriesWithMaintainedHandler = new HashSet<Guid>();

        /// <summary>
        /// Subscribes to certificate-deletion and agent-deletion events, so queued work can object
        /// to a certificate removal or be pruned when an agent goes away. Both queues start empty.
        /// </summary>
        public ExportQueueService(
            IServicesContainer servicesContainer,
            IConfigurationService configurationService,
            IExportQueueEntryFactory exportQueueEntryFactory,
            IAgentsProvider agentProvider,
            IRecoveryPointsProvider recoveryPointsProvider,
            IWhiteLabelingService whiteLabelingService,
            IAgentNameSelector agentNameSelector,
            IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
            IAgentsServiceEventsProvider agentsServiceEventsProvider,
            ICloudVirtualMachineDeploymentValidationHelper cloudVirtualMachineDeploymentValidationHelper,
            IRepositoriesProvider repositoriesProvider,
            IManagementCertificatesStorageService managementCertificatesStorageService)
            : base(configurationService, "exportQueue", true)
        {
            // The handler throws while any queued Azure deploy still uses the subscription being
            // deleted.
            managementCertificatesStorageService.ManagementCertificateDeleting += OnManagementCertificateDeleting;

            _exportQueueEntryFactory = exportQueueEntryFactory;
            _agentProvider = agentProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
            _whiteLabelingService = whiteLabelingService;
            _agentNameSelector = agentNameSelector;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
            _agentsServiceEventsProvider = agentsServiceEventsProvider;
            _cloudVirtualMachineDeploymentValidationHelper = cloudVirtualMachineDeploymentValidationHelper;
            _repositoriesProvider = repositoriesProvider;

            // Only an initial capacity; the queue itself has no size limit.
            _exportQueue = new List<IExportQueueEntry>(8);
            _deployQueue = new List<IDeployQueueEntry>();
            _agentsServiceEventsProvider.AgentDeleted += AgentsServiceAgentDeleted;
            _shutdownCancellationToken = servicesContainer.ShutdownCancellationToken;
        }

        /// <summary>
        /// The setter goes through WriteConfiguration. A zero MaxConcurrentExports is rejected
        /// there, and raising the limit starts waiting exports immediately.
        /// </summary>
        public ExportQueueServiceConfiguration Configuration
        {
            get { return CurrentConfiguration; }
            set { WriteConfiguration(value); }
        }

        /// <summary>
        /// Queues a plain export with no deploy. The returned id can belong to an existing queued
        /// entry that the request was merged into or that replaced it, not necessarily a new one.
        /// </summary>
        public Guid EnqueueExport(ExportJobRequest exportJobRequest)
        {
            _shutdownCancellationToken.ThrowIfCancellationRequested();

            var response = ForceExportWithDeployInternal(exportJobRequest);
            return response.ExportQueueEntryId;
        }

        /// <summary>
        /// Queues an export whose linked deploy starts only when the export ends with Completed
        /// status. An export that ends any other way cancels the deploy instead.
        /// </summary>
        public ForceExportWithDeployResponse EnqueueExportWithDeploy(ExportJobRequest exportJobRequest, DeployCloudVirtualMachineJobRequest deployCloudVirtualMachineJobRequest)
        {
            _shutdownCancellationToken.ThrowIfCancellationRequested();

            return ForceExportWithDeployInternal(exportJobRequest, deployCloudVirtualMachineJobRequest);
        }

        /// <summary>
        /// Starts a deploy at once, independent of the export queue, after checking it against
        /// every queued deploy and export.
        /// </summary>
        public Guid EnqueueDeploy(DeployCloudVirtualMachineJobRequest deployCloudVirtualMachineJobRequest)
        {
            _shutdownCancellationToken.ThrowIfCancellationRequested();
            _logger.Info("Enqueue deploy job for virtual machine '{0}'", deployCloudVirtualMachineJobRequest.Configuration.VirtualMachineName);
            // The configuration is checked before the lock is taken, so a malformed request fails
            // without holding up other callers.
            _cloudVirtualMachineDeploymentValidationHelper.ValidateDeploymentConfiguration(deployCloudVirtualMachineJobRequest.Configuration);
            using (WriteLock())
            {
                // Throws when this deploy's Azure source or target container clashes with a queued
                // deploy or export. Non-Azure configurations pass unchecked.
                ValidateIncompatibleDeployQueueItem(deployCloudVirtualMachineJobRequest);

                var deployQueueEntry = _exportQueueEntryFactory.CreateDeployQueueEntry(this, deployCloudVirtualMachineJobRequest);
                // The entry is added before StartDeploy. If starting throws, the entry is removed
                // again and the exception rethrown, so the deploy queue ends up as it was.
                _deployQueue.Add(deployQueueEntry);
                try
                {
                    deployQueueEntry.StartDeploy();
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, "Exception caught while trying to start a deploy");
                    _deployQueue.Remove(deployQueueEntry);
                    throw;
                }

                return deployQueueEntry.Id;
            }
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it without holding the lock while entries are
        /// added or removed.
        /// </summary>
        public ICollection<IExportQueueEntry> GetQueueContents()
        {
            using (ReadLock())
            {                
                return new List<IExportQueueEntry>(_exportQueue);
            }
        }

        public IExportQueueEntry FindEntry(Guid exportId)
        {
            using (ReadLock())
            {
                // Returns null for an unknown id. SingleOrDefault would throw if two entries
                // shared the same id.
                return _exportQueue.SingleOrDefault(x => x.Id == exportId);
            }
        }

        /// <summary>
        /// Ids are gathered under the read lock, and that lock is released before CancelExports
        /// takes the write lock. ReaderWriterLockSlim does not let a thread holding a read lock
        /// enter the write lock, even with recursion enabled.
        /// </summary>
        public void CancelAllExports()
        {
            _logger.Debug("Cancelling all exports");
            Guid[] allExportIds;
            using (ReadLock())
            {                
                allExportIds = _exportQueue.Select(x => x.Id).ToArray();
            }

            CancelExports(allExportIds);
        }

        /// <summary>
        /// Cancels every entry of the agent: waiting entries are dropped, and in-progress entries
        /// are asked to cancel.
        /// </summary>
        public void CancelAllForAgent(IAgent agent)
        {
            Guid[] agentExports;
            using (ReadLock())
            {
                agentExports = _exportQueue.Where(x => x.AgentId == agent.Id)
                                            .Select(x => x.Id)
                                            .ToArray();
            }

            CancelExports(agentExports);
        }

        /// <summary>
        /// Leaves in-progress entries out, so only the removal branch of CancelExports applies and
        /// running exports keep going.
        /// </summary>
        public void CancelAllEnqueuedForAgent(IAgent agent)
        {
            Guid[] agentExports;
            using (ReadLock())
            {
                agentExports = _exportQueue.Where(x => x.AgentId == agent.Id && x.Status != ExportQueueEntryStatus.InProgress)
                                            .Select(x => x.Id)
                                            .ToArray();
            }

            CancelExports(agentExports);
        }

        /// <summary>
        /// Works in two phases. Entries not in progress are marked Cancelled and removed together
        /// with any linked deploy. In-progress entries stay queued and get Cancel after the lock is
        /// released. Unknown ids are ignored. Example: for ids {A, B}, with A waiting and B in
        /// progress, A is removed as Cancelled and B.Cancel() is called while B stays in the queue.
        /// </summary>
        public void CancelExports(Guid[] exportIds)
        {
            List<IExportQueueEntry> exportQueueEntriesToCancel;
            using (WriteLock())
            {
                _exportQueue.RemoveAll(x =>
                {
                    if (exportIds.Contains(x.Id) && x.Status != ExportQueueEntryStatus.InProgress)
                    {
                        x.Status = ExportQueueEntryStatus.Cancelled;
                        if (_exportWithDeployQueueEntries.ContainsKey(x))
                        {
                            // The linked deploy is only taken out of the deploy queue; Cancel is
                            // not called on it.
                            _deployQueue.Remove(_exportWithDeployQueueEntries[x]);
                            _exportWithDeployQueueEntries.Remove(x);
                        }

                        return true;
                    }

                    return false;
                });
                // Collected under the lock but cancelled outside it, so Cancel runs without the
                // lock held.
                exportQueueEntriesToCancel = _exportQueue.FindAll(x => exportIds.Contains(x.Id) && x.Status == ExportQueueEntryStatus.InProgress);
            }

            foreach (var exportQueueEntry in exportQueueEntriesToCancel)
            {
                exportQueueEntry.Cancel();
            }
        }

        /// <summary>
        /// Base disposal runs first, then queued exports and deploys are cancelled. Any exception
        /// from that is only logged, so _lock.Dispose is always reached.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "do not want this to ever throw")]
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            try
            {
                CancelAllExports();
                CancelAllDeploys();
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Exception while cancelling all exports.");
            }

            _lock.Dispose();
        }

        /// <summary>
        /// Only logs the change; a null configuration prints as 0. A new limit still takes effect,
        /// because StartNextExportQueueEntry reads Configuration on every call.
        /// </summary>
        protected override void ApplyConfiguration(ExportQueueServiceConfiguration oldConfiguration, ExportQueueServiceConfiguration newConfiguration)
        {
            _logger.Info("Export queue service configuration changed. Old value {0}, new value {1}", (uint?)oldConfiguration?.MaxConcurrentExports ?? 0, (uint?)newConfiguration?.MaxConcurrentExports ?? 0);
        }

        /// <summary>
        /// Rejects zero (uint.MinValue). Before storing the configuration, it starts waiting
        /// exports to fill the free slots under the new limit. Example: a limit of 4 with 1 export
        /// in progress allows up to 3 starts. A limit at or below the in-progress count starts
        /// none, and running exports above a lowered limit are not stopped.
        /// </summary>
        public void WriteConfiguration(ExportQueueServiceConfiguration config)
        {
            if (config.MaxConcurrentExports == uint.MinValue)
            {
                throw new ArgumentOutOfRangeException(nameof(ExportQueueServiceConfiguration.MaxConcurrentExports),
                    SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.InvalidMaxConcurrentExportsValue, config.MaxConcurrentExports));
            }

            // Only a read lock is held here. Several threads can therefore be inside
            // GetNextEntryToRun at once, which is why that method guards its handler set with a
            // separate lock.
            using (ReadLock())
            {
                // Holds the number of free slots. The int cast lets it fall to zero or below when
                // more exports are running than the new limit, which ends the loop before any
                // start.
                var inProgressExportsCount = (int)config.MaxConcurrentExports - _exportQueue.Count(x => x.Status == ExportQueueEntryStatus.InProgress);
                // Each pass looks for the next eligible entry again. The loop stops when no entry
                // is eligible or when no slots are left.
                for (var exportToRun = GetNextEntryToRun(); exportToRun != null && inProgressExportsCount > 0; exportToRun = GetNextEntryToRun(), inProgressExportsCount--)
                {
                    exportToRun.StartExport();
                }
            }

            // The configuration is stored only after the starts above, so a failed StartExport
            // leaves the old configuration in place.
            base.WriteConfiguration(config);
        }

        /// <summary>
        /// Called by an entry when it ends. Removes the entry and resolves its linked deploy, then
        /// starts the next waiting export so the freed slot is reused.
        /// </summary>
        public void ExportQueueEntryCompleted(IExportQueueEntry completedEntry)
        {
            using (WriteLock())
            {
                _exportQueue.Remove(completedEntry);
                if (_exportWithDeployQueueEntries.ContainsKey(completedEntry))
                {
                    var deployEntry = _exportWithDeployQueueEntries[completedEntry];

                    if (completedEntry.Status == ExportQueueEntryStatus.Completed)
                    {
                        // The deploy entry stays in _deployQueue after starting and is removed
                        // later through DeployQueueEntryCompleted.
                        deployEntry.StartDeploy();
                    }
                    else
                    {
                        // Any final status other than Completed, such as failed or cancelled,
                        // cancels the linked deploy instead of running it on incomplete disks.
                        deployEntry.Cancel();
                    }

                    _exportWithDeployQueueEntries.Remove(completedEntry);
                }

                StartNextExportQueueEntry();
            }
        }

        public string GetAgentDisplayNameById(Guid agentId)
        {
            return _agentNameSelector.SelectAgentDisplayName(agentId);
        }

        /// <summary>
        /// Removing an entry that is not in the list does nothing, because List.Remove just returns
        /// false.
        /// </summary>
        public void DeployQueueEntryCompleted(IDeployQueueEntry completedEntry)
        {
            using (WriteLock())
            {
                _deployQueue.Remove(completedEntry);
            }
        }

        public IDeployQueueEntry FindDeployEntry(Guid deployEntryId)
        {
            using (ReadLock())
            {
                // Returns null for an unknown id. SingleOrDefault would throw on duplicate ids.
                return _deployQueue.SingleOrDefault(x => x.Id == deployEntryId);
            }
        }

        public IEnumerable<IDeployQueueEntry> GetDeployQueueContents()
        {
            using (ReadLock())
            {
                // A copy, so OnManagementCertificateDeleting and other callers can filter it
                // without holding the lock.
                return new List<IDeployQueueEntry>(_deployQueue);
            }
        }

        /// <summary>
        /// Shared path for both export enqueue methods. The deploy configuration and the
        /// export/deploy container pairing are checked before the lock is taken. Clashes with
        /// queued work are checked under the write lock, so the checks and the insertion cannot be
        /// interleaved with another enqueue. Any conflict throws before anything is queued.
        /// </summary>
        private ForceExportWithDeployResponse ForceExportWithDeployInternal(ExportJobRequest exportJobRequest, DeployCloudVirtualMachineJobRequest deployCloudVirtualMachineJobRequest = null)
        {
            // SingleOrDefault throws if the request carries more than one agent id, so such a
            // request fails here.
            _logger.Info("Enqueue export job for agent {0} for volumes {1}", exportJobRequest.AgentIds.SingleOrDefault(), string.Join(", ", exportJobRequest.VolumeImageIds));
            var containsDeployRequest = deployCloudVirtualMachineJobRequest != null;
            if (containsDeployRequest)
            {
                _cloudVirtualMachineDeploymentValidationHelper.ValidateDeploymentConfiguration(deployCloudVirtualMachineJobRequest.Configuration);
                ValidateRequestsCompatibility(exportJobRequest, deployCloudVirtualMachineJobRequest);
            }

            using (WriteLock())
            {
                ValidateAgentExistsWithSameLocation(exportJobRequest);
                ValidateDeployQueueItemIsUsingSameContainer(exportJobRequest);

                // The entry is created before it is known whether it will be queued. When the
                // request merges into an existing entry, this new entry is never added.
                var newExportEntry = CreateExportQueueEntry(exportJobRequest);

                Guid? newDeployEntryId = null;

                if (containsDeployRequest)
                {
                    // The deploy is checked against the live queues under the lock. These checks
                    // include the export queue, which ValidateRequestsCompatibility does not look
                    // at.
                    ValidateIncompatibleDeployQueueItem(deployCloudVirtualMachineJobRequest);
                    var deployEntry = _exportQueueEntryFactory.CreateDeployQueueEntry(this, deployCloudVirtualMachineJobRequest);
                    _deployQueue.Add(deployEntry);
                    // The link is recorded here, but the deploy is not started now.
                    // ExportQueueEntryCompleted starts it after the export finishes.
                    _exportWithDeployQueueEntries.Add(newExportEntry, deployEntry);
                    newDeployEntryId = deployEntry.Id;
                }
                else
                {
                    IExportQueueEntry modifiedQueueEntry;
                    // Only plain exports are merged or replaced. An export with a deploy is always
                    // queued as its own entry, so each link maps to exactly one new export.
                    if (TryModifyExistedEntry(newExportEntry, out modifiedQueueEntry))
                    {
                        return new ForceExportWithDeployResponse {ExportQueueEntryId = modifiedQueueEntry.Id};
                    }
                }

                EnqueueExportEntry(newExportEntry);

                // Starts at most one export, and only when a slot is free. Otherwise the new entry
                // waits in priority order.
                StartNextExportQueueEntry();

                return new ForceExportWithDeployResponse
                {
                    ExportQueueEntryId = newExportEntry.Id,
                    DeployQueueEntryId = newDeployEntryId ?? Guid.Empty
                };
            }
        }

        /// <summary>
        /// An export into an Azure container is rejected when a queued Azure deploy reads from or
        /// writes to the same full disks location. Non-Azure export locations pass unchecked.
        /// </summary>
        private void ValidateDeployQueueItemIsUsingSameContainer(ExportJobRequest exportJobRequest)
        {
            var exportLocation = exportJobRequest.Location as WindowsAzureVirtualMachineLocation;
            if (exportLocation != null)
            {
                var deployQueueEntryToUseSourceData = _deployQueue.Select(entry => entry.DeployCloudVirtualMachineJobRequest.Configuration)
                    .OfType<WindowsAzureVirtualMachineDeploymentConfiguration>()
                    .FirstOrDefault(configuration => configuration.GetFullSourceVirtualMachineDisksLocation() == exportLocation.DisksLocation);

                if (deployQueueEntryToUseSourceData != null)
                {
                    // This message uses only the container name, while the target-side message
                    // below uses the full disks location.
                    throw new InvalidOperationException(SafeFormatter.Format(ExportLocalization.Culture,
                        CoreCloudLocalization.AzureSourceContainerIsUsedForDeploy, exportLocation.DisksLocation.ContainerName, deployQueueEntryToUseSourceData.VirtualMachineName));
                }

                var deployQueueEntryToUseTargetData = _deployQueue.Select(entry => entry.DeployCloudVirtualMachineJobRequest.Configuration)
                    .OfType<WindowsAzureVirtualMachineDeploymentConfiguration>()
                    .FirstOrDefault(configuration => configuration.GetFullTargetVirtualMachineDisksLocation() == exportLocation.DisksLocation);

                if (deployQueueEntryToUseTargetData != null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(ExportLocalization.Culture,
                        CoreCloudLocalization.AzureTargetContainerIsUsedForDeploy, exportLocation.DisksLocation, deployQueueEntryToUseTargetData.VirtualMachineName));
                }
            }
        }

        /// <summary>
        /// Applies only when both the export location and the deploy configuration are Azure. The
        /// export container must differ from the deploy's target, and the deploy's source must
        /// differ from its own target.
        /// </summary>
        private static void ValidateRequestsCompatibility(ExportJobRequest exportJobRequest, DeployCloudVirtualMachineJobRequest deployCloudVirtualMachineJobRequest)
        {
            var exportLocationAzure = exportJobRequest.Location as WindowsAzureVirtualMachineLocation;
            var deployConfigurationAzure = deployCloudVirtualMachineJobRequest.Configuration as WindowsAzureVirtualMachineDeploymentConfiguration;
            if (exportLocationAzure != null && deployConfigurationAzure != null)
            {
                if (exportLocationAzure.DisksLocation == deployConfigurationAzure.GetFullTargetVirtualMachineDisksLocation())
                {
                    throw new InvalidOperationException(CoreCloudLocalization.AzureDeployTargetContainerEqualsExportContainer);
                }

                if (deployConfigurationAzure.GetFullSourceVirtualMachineDisksLocation() == deployConfigurationAzure.GetFullTargetVirtualMachineDisksLocation())
                {
                    throw new InvalidOperationException(CoreCloudLocalization.AzureTargetAndSourceContainerAreEqual);
                }
            }
        }

        /// <summary>
        /// Calls Cancel on every deploy entry while holding the read lock. Entries are not removed
        /// here.
        /// </summary>
        private void CancelAllDeploys()
        {
            _logger.Debug("Cancelling all deploys");
            using (ReadLock())
            {
                foreach (var deployEntry in _deployQueue)
                {
                    deployEntry.Cancel();
                }
            }
        }

        /// <summary>
        /// Throws when a queued export belonging to a different agent uses an equal location. The
        /// request is compared by its first agent id. agentIdWithSameLocation ends up holding the
        /// matching entry's agent, because Any stops at the first entry that returns true.
        /// </summary>
        private void ValidateAgentExistsWithSameLocation(ExportJobRequest exportJobRequest)
        {
            var agentIdWithSameLocation = Guid.Empty;
            if (_exportQueue.Any(e =>
            {
                agentIdWithSameLocation = e.AgentId;
                return e.AgentId != exportJobRequest.AgentIds.FirstOrDefault() && e.ExportJobRequest.Location.Equals(exportJobRequest.Location);
            }))
            {
                throw new InvalidOperationException(SafeFormatter.Format(ExportLocalization.Culture,
                    ExportLocalization.ExportToTheSameLocationForAnotherAgentIsAlreadyExists, exportJobRequest.Location.Description, _whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                    _agentNameSelector.SelectAgentDisplayName(agentIdWithSameLocation)));
            }
        }

        /// <summary>
        /// The four checks run in a fixed order, and that order decides which clash is reported
        /// when several exist. Non-Azure configurations skip all of them.
        /// </summary>
        private void ValidateIncompatibleDeployQueueItem(DeployCloudVirtualMachineJobRequest deployCloudVirtualMachineJobRequest)
        {
            var deployConfigurationAzure = deployCloudVirtualMachineJobRequest.Configuration as WindowsAzureVirtualMachineDeploymentConfiguration;
            if (deployConfigurationAzure != null)
            {
                ValidateDeployQueueOnTargetContainer(deployConfigurationAzure);
                ValidateDeployQueueOnSourceContainer(deployConfigurationAzure);
                ValidateExportQueueOnTargetContainer(deployConfigurationAzure);
                ValidateExportQueueOnSourceContainer(deployConfigurationAzure);
            }
        }

        /// <summary>
        /// Throws when the pending deploy's source disks location equals the disks location of any
        /// queued Azure export.
        /// </summary>
        private void ValidateExportQueueOnSourceContainer(WindowsAzureVirtualMachineDeploymentConfiguration pendingDeployConfiguration)
        {
            var exportContainerEqualToDeploySourceContainer = _exportQueue.Select(entry => entry.ExportJobRequest.Location)
                    .OfType<WindowsAzureVirtualMachineLocation>()
                    .FirstOrDefault(location => location.DisksLocation == pendingDeployConfiguration.GetFullSourceVirtualMachineDisksLocation());
            if (exportContainerEqualToDeploySourceContainer != null)
            {
                // Looks the entry up again by its location to name the agent. Single throws if
                // more than one queue entry matches.
                var agentId = _exportQueue.Single(entry => entry.ExportJobRequest.Location == exportContainerEqualToDeploySourceContainer).AgentId;
                var message = SafeFormatter.Format(ExportLocalization.Culture, CoreCloudLocalization.ExportQueueAzureSourceContainerExists,
                    pendingDeployConfiguration.GetFullSourceVirtualMachineDisksLocation(), _whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                    _agentNameSelector.SelectAgentDisplayName(agentId));
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Same check as the source-side one, but against the pending deploy's target location.
        /// That location is computed once and reused.
        /// </summary>
        private void ValidateExportQueueOnTargetContainer(WindowsAzureVirtualMachineDeploymentConfiguration pendingDeployConfiguration)
        {
            var targetDisksLocation = pendingDeployConfiguration.GetFullTargetVirtualMachineDisksLocation();
            var exportContainerEqualToDeployTargetContainer = _exportQueue.Select(entry => entry.ExportJobRequest.Location)
                    .OfType<WindowsAzureVirtualMachineLocation>()
                    .FirstOrDefault(location => location.DisksLocation == targetDisksLocation);
            if (exportContainerEqualToDeployTargetContainer != null)
            {
                var agentId = _exportQueue.Single(entry => entry.ExportJobRequest.Location == exportContainerEqualToDeployTargetContainer).AgentId;
                var message = SafeFormatter.Format(ExportLocalization.Culture, CoreCloudLocalization.ExportQueueAzureTargetContainerExists,
                    targetDisksLocation, _whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                    _agentNameSelector.SelectAgentDisplayName(agentId));
                throw new InvalidOperationException(message);
            }
        }

        private void ValidateDeployQueueOnSourceContainer(WindowsAzureVirtualMachineDeploymentConfiguration pendingDeployConfiguration)
        {
            // Looks for a queued deploy whose target is the pending deploy's source, that is, a
            // deploy still writing the disks this one would read.
            var deployQueueEntryToUseExportContainerAsSource = _deployQueue.Select(entry => entry.DeployCloudVirtualMachineJobRequest.Configuration)
                   .OfType<WindowsAzureVirtualMachineDeploymentConfiguration>()
                   .FirstOrDefault(configuration => configuration.GetFullTargetVirtualMachineDisksLocation() == pendingDeployConfiguration.GetFullSourceVirtualMachineDisksLocation());
            if (deployQueueEntryToUseExportContainerAsSource != null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(ExportLocalization.Culture,
                    CoreCloudLocalization.DeployQueueAzureSourceContainerExists, pendingDeployConfiguration.GetFullTargetVirtualMachineDisksLocation(), deployQueueEntryToUseExportContainerAsSource.VirtualMachineName));
            }
        }

        /// <summary>
        /// Throws when the pending deploy's target is already the target or the source of a queued
        /// deploy, so two deploys never write the same container or overwrite one that another is
        /// reading.
        /// </summary>
        private void ValidateDeployQueueOnTargetContainer(WindowsAzureVirtualMachineDeploymentConfiguration pendingDeployConfiguration)
        {
            var deployQueueEntryToUseTargetContainer = _deployQueue.Select(entry => entry.DeployCloudVirtualMachineJobRequest.Configuration)
                          .OfType<WindowsAzureVirtualMachineDeploymentConfiguration>()
                          .FirstOrDefault(configuration => configuration.GetFullTargetVirtualMachineDisksLocation() == pendingDeployConfiguration.GetFullTargetVirtualMachineDisksLocation()
                            || configuration.GetFullSourceVirtualMachineDisksLocation() == pendingDeployConfiguration.GetFullTargetVirtualMachineDisksLocation());
            if (deployQueueEntryToUseTargetContainer != null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(ExportLocalization.Culture,
                    CoreCloudLocalization.DeployQueueAzureTargetContainerExists, pendingDeployConfiguration.GetFullTargetVirtualMachineDisksLocation(), deployQueueEntryToUseTargetContainer.VirtualMachineName));
            }
        }

        private IExportQueueEntry CreateExportQueueEntry(ExportJobRequest exportJobRequest)
        {
            var newEntry = _exportQueueEntryFactory.CreateExportQueueEntry(this, exportJobRequest);

            // Attaching the handler at creation means the virtual standby status is updated for
            // any entry that raises Ended.
            newEntry.Ended += ExportEntryOnEnded;

            return newEntry;
        }

        /// <summary>
        /// Returning true means the new entry must not be enqueued. An Immediate request with no
        /// same-agent, same-location entry looks for a waiting Immediate entry of that agent and
        /// location whose volumes all appear in the new request, and replaces it in place. Any
        /// other request goes through TryMergeExportJobIfLocationEquals.
        /// </summary>
        private bool TryModifyExistedEntry(IExportQueueEntry newExportEntry, out IExportQueueEntry modifiedQueueEntry)
        {
            modifiedQueueEntry = null;
            var containsSameLocationDifferentAgentEntry = _exportQueue.Any(x => x.AgentId.Equals(newExportEntry.AgentId)
                                                                                && x.ExportJobRequest.Location.Equals(newExportEntry.ExportJobRequest.Location));
            if (newExportEntry.Priority == ExportJobPriority.Immediate && !containsSameLocationDifferentAgentEntry)
            {
                var existedQueueEntryIndex = _exportQueue.IndexOf(e => e.AgentId == newExportEntry.AgentId
                                                                       && !e.VolumeImageIds.Except(newExportEntry.VolumeImageIds).Any()
                                                                       && e.ExportJobRequest.Location.Equals(newExportEntry.ExportJobRequest.Location)
                                                                       && e.Status == ExportQueueEntryStatus.WaitingInQueue
                                                                       && e.Priority == ExportJobPriority.Immediate);
                if (existedQueueEntryIndex >= 0)
                {
                    // The replacement keeps the old entry's queue position, and the new entry's id
                    // is what goes back to the caller.
                    _exportQueue[existedQueueEntryIndex] = newExportEntry;
                    modifiedQueueEntry = newExportEntry;
                    return true;
                }
            }
            else
            {
                IExportQueueEntry existedEntry;
                if (TryMergeExportJobIfLocationEquals(newExportEntry, out existedEntry))
                {
                    // The caller receives the existing entry's id, because that entry absorbed the
                    // new volumes.
                    modifiedQueueEntry = existedEntry;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Callers hold _lock. Starts at most one entry per call, and only while the in-progress
        /// count is below MaxConcurrentExports. Example: with a limit of 2 and 2 exports running,
        /// nothing starts.
        /// </summary>
        private void StartNextExportQueueEntry()
        {
            var currentActiveExportProcessesCount = _exportQueue.Count(x => x.Status == ExportQueueEntryStatus.InProgress);
            IExportQueueEntry exportQueueEntry = null;
            try
            {
                if (currentActiveExportProcessesCount < Configuration.MaxConcurrentExports)
                {
                    exportQueueEntry = GetNextEntryToRun();
                    exportQueueEntry?.StartExport();
                }
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Exception caught while trying to start an export");
                // If StartExport threw, only the linked deploy is dropped and the exception is
                // rethrown; the export entry stays queued. When GetNextEntryToRun itself threw,
                // exportQueueEntry is still null and nothing is removed.
                if (exportQueueEntry != null)
                {
                    if (_exportWithDeployQueueEntries.ContainsKey(exportQueueEntry))
                    {
                        _deployQueue.Remove(_exportWithDeployQueueEntries[exportQueueEntry]);
                        _exportWithDeployQueueEntries.Remove(exportQueueEntry);
                    }
                }

                throw;
            }
        }

        private void EnqueueExportEntry(IExportQueueEntry newExportEntry)
        {
            // Inserts after the last entry whose Priority is not greater than the new one, so
            // equal priorities keep arrival order. Example: queued priorities [0, 0, 1, 1] with a
            // new entry of 0 gives a last index of 1, and the entry is inserted at 2. An empty
            // queue gives -1, and the entry is inserted at 0.
            var lastQueuedEntryIndex = _exportQueue.FindLastIndex(exportQueueEntry => exportQueueEntry != null && exportQueueEntry.Priority <= newExportEntry.Priority);
            _exportQueue.Insert(lastQueuedEntryIndex + 1, newExportEntry);
        }

        /// <summary>
        /// Runs when an entry raises Ended. Agents not found in AllKnownAgents are skipped without
        /// any update.
        /// </summary>
        private void ExportEntryOnEnded(object sender, EventArgs eventArgs)
        {
            _logger.Trace("Executing export ended event handler");
            var entry = sender as IExportQueueEntry;
            IAgent agent;
            if (_agentProvider.AllKnownAgents.TryGetValue(entry.AgentId, out agent))
            {
                var currentConfig = agent.Configuration.OfExport.Get();                
                if (currentConfig.Location != null && currentConfig.Location.Equals(entry.ExportJobRequest.Location))  // don't update if this is not the current virtual standby location
                {
                    // The status is written only when the entry has an ExportJob; otherwise the
                    // Change callback leaves the configuration as it was.
                    agent.Configuration.OfExport.Change(config =>
                    {
                        if (entry.ExportJob != null)
                        {
                            // LastSucceededExportDate keeps its previous value unless the job
                            // Completed. LastExportError takes the first flattened exception's
                            // message, and only for a Failed job.
                            config.VirtualStandbyStatus = new VirtualStandbyStatus
                            {
                                LastExportDate = entry.ExportJob.EndTime,
                                LastSucceededExportDate = entry.ExportJob.Status == JobStatus.Completed ? entry.ExportJob.EndTime : currentConfig.VirtualStandbyStatus.LastSucceededExportDate,
                                LastExportStatus = entry.ExportJob.Status,
                                LastExportError = entry.ExportJob.Status == JobStatus.Failed ? entry.LastError.Flatten().First().Message : null
                            };
                            _logger.Debug("Updating virtual standby status for '{0}'", agent.DisplayName);
                        }
                    }, true);
                }
                else
                {
                    _logger.Trace("export location doesn't match virtual standby location from registry - virtual standby configuration will not be updated");
                }
            }
        }

        /// <summary>
        /// Walks the queue in priority order and returns the first eligible entry, or null. An
        /// entry is skipped when its agent already has an export in progress, which enforces one
        /// running export per agent, when it is Completed or Cancelled, or when its repository is
        /// not maintained. GetAgentRepository can throw for any visited entry, which aborts the
        /// search.
        /// </summary>
        private IExportQueueEntry GetNextEntryToRun()
        {
            IExportQueueEntry found = null;
            foreach (var entry in _exportQueue)
            {
                var anyActiveEntryForSameAgent = _exportQueue.Any(x => x.Status == ExportQueueEntryStatus.InProgress && x.AgentId == entry.AgentId);
                if (anyActiveEntryForSameAgent)
                {
                    continue;
                }

                if (entry.Status == ExportQueueEntryStatus.Completed || entry.Status == ExportQueueEntryStatus.Cancelled)
                {
                    continue;
                }

                var repositoryId = GetAgentRepository(entry.AgentId);
                // An entry whose repository is not in a maintained state is skipped. One handler
                // per repository is added that tries again, under the write lock, whenever that
                // repository reports it is maintained.
                if (!_repositoriesMaintenanceManager.IsRepositoryMaintained(repositoryId))
                {
                    bool addHandler;
                    // The set has its own lock because WriteConfiguration calls this method under
                    // the shared read lock, so several threads may reach this point together.
                    lock (_repositoriesWithMaintainedHandler)
                    {
                        addHandler = _repositoriesWithMaintainedHandler.Add(repositoryId);
                    }

                    if (addHandler)
                    {
                        // This handler is never unsubscribed, and the set entry is never cleared,
                        // so each repository gets one subscription for the lifetime of the
                        // service.
                        _repositoriesMaintenanceManager.RepositoryMaintained += (sender, args) =>
                        {
                            if (args.RepositoryId == repositoryId)
                            {
                                using (WriteLock())
                                {
                                    StartNextExportQueueEntry();
                                }
                            }
                        };
                    }

                    continue;
                }

                found = entry;
                break;
            }

            return found;
        }

        /// <summary>
        /// A protected agent uses its assigned repository. An agent missing from AllKnownAgents is
        /// resolved through the first volume image of its first recovery point. Each path throws
        /// InvalidOperationException when no repository can be found. VerifyRepositoryLocations
        /// runs before the id is returned in both cases.
        /// </summary>
        private Guid GetAgentRepository(Guid agentId)
        {
            IRepository agentRepository;
            IAgent agent;
            if (!_agentProvider.AllKnownAgents.TryGetValue(agentId, out agent))    // Unprotected agent
            {
                _logger.Debug("Agent '{0}' is not protected. Trying to find its repository...", agentId);
                var recoverPoint = _recoveryPointsProvider.QueryRecoveryPoints(agentId, byLogicalVolume: false, allowCacheUsage: false).Values.FirstOrDefault();
                if (recoverPoint == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(ExportLocalization.Culture,
                        ExportLocalization.AgentDoesNotHaveRecoveryPointsSoCouldNotFindItsRepository, _whiteLabelingService.WhiteLabelingInfo.AgentProductName, agentId));
                }

                var volumeImage = recoverPoint.VolumeImages.First();
                agentRepository = _repositoriesProvider.AllRepositories[volumeImage.RepositoryId];
            }
            else
            {
                if (agent.Repository == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(ExportLocalization.Culture,
                        ExportLocalization.AgentDoesNotHaveValidRepositoryAssigned, _whiteLabelingService.WhiteLabelingInfo.AgentProductName, agentId));
                }

                agentRepository = agent.Repository;
            }

            agentRepository.VerifyRepositoryLocations();

            return agentRepository.Id;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "do not want this to ever throw")]
        private void AgentsServiceAgentDeleted(object sender, AgentEventArgs e)
        {
            try
            {
                using (WriteLock())
                {
                    // Waiting entries of the deleted agent are removed together with any linked
                    // deploy, just as in CancelExports.
                    _exportQueue.RemoveAll(x =>
                    {
                        if (x.Status != ExportQueueEntryStatus.InProgress && x.AgentId == e.Agent.Id)
                        {
                            if (_exportWithDeployQueueEntries.ContainsKey(x))
                            {
                                _deployQueue.Remove(_exportWithDeployQueueEntries[x]);
                                _exportWithDeployQueueEntries.Remove(x);
                            }

                            return true;
                        }

                        return false;
                    });

                    // A missing DeleteRecoveryPoints value counts as true.
                    if (e.DeleteRecoveryPoints.GetValueOrDefault(true))
                    {
                        // After the removal above, only in-progress entries of the agent are left,
                        // and these get Cancel. Each failure is logged separately, so the
                        // remaining entries are still cancelled.
                        var exportQueueEntries = _exportQueue.Where(x => x.AgentId == e.Agent.Id);
                        foreach (var exportQueueEntry in exportQueueEntries)
                        {
                            try
                            {
                                _logger.Info("Cancelling export {0} due to protected machine {1} ({2}) being unprotected", exportQueueEntry.Id, e.Agent.DisplayName, e.Agent.Id);
                                exportQueueEntry.Cancel();
                            }
                            catch (Exception exception)
                            {
                                _logger.DebugException(exception, "Exception while cancelling export {0} due to protected machine {1} ({2}) being unprotected", exportQueueEntry.Id, e.Agent.DisplayName, e.Agent.Id);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Exception while cleaning export queue due to protected machine {0} ({1}) being unprotected.", e.Agent.DisplayName, e.Agent.Id);
            }
        }

        /// <summary>
        /// Finds the first same-agent, same-location entry that is either not in progress or
        /// already holds every volume image of the new request. Its volume list is then merged per
        /// volume name. Returns false when no such entry exists.
        /// </summary>
        private bool TryMergeExportJobIfLocationEquals(IExportQueueEntry newEntry, out IExportQueueEntry existedEntry)
        {
            existedEntry = _exportQueue.FirstOrDefault(x => x.AgentId.Equals(newEntry.AgentId)
                                                            && x.ExportJobRequest.Location.Equals(newEntry.ExportJobRequest.Location)
                                                            && (x.Status != ExportQueueEntryStatus.InProgress || !newEntry.VolumeImageIds.Except(x.VolumeImageIds).Any()));
            if (existedEntry != null)
            {
                // Ids are resolved to volume images so that images can be matched by volume name
                // and compared by timestamp.
                var existedVolumes = existedEntry.VolumeImageIds.Select(imageId => _recoveryPointsProvider.FindVolumeImage(imageId)).ToList();
                var newEntryVolumes = newEntry.VolumeImageIds.Select(imageId => _recoveryPointsProvider.FindVolumeImage(imageId)).ToList();

                MergeIntersectVolumes(existedEntry, existedVolumes, newEntryVolumes);
                MergeDifferentVolumes(existedEntry, existedVolumes, newEntryVolumes);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pairs entering the lock with a disposable that exits it, so a using block always
        /// releases it, even when an exception is thrown.
        /// </summary>
        private IDisposable ReadLock()
        {
            _lock.EnterReadLock();
            return Disposable.Create(_lock.ExitReadLock);
        }

        private IDisposable WriteLock()
        {
            _lock.EnterWriteLock();
            return Disposable.Create(_lock.ExitWriteLock);
        }

        /// <summary>
        /// For each volume name present in both lists, the existing entry's image id is swapped for
        /// the new one only when the new image is newer. Example: existing C: image X created 10:00
        /// and new C: image Y created 11:00 gives X replaced by Y. An older new image is ignored.
        /// </summary>
        private static void MergeIntersectVolumes(IExportQueueEntry existedEntry, List<IVolumeImage> existedVolumes, List<IVolumeImage> newEntryVolumes)
        {
            var intersectVolumes = newEntryVolumes.Select(x => x.VolumeName).Intersect(existedVolumes.Select(x => x.VolumeName));
            foreach (var volumeName in intersectVolumes)
            {
                var existedVolume = existedVolumes.Find(x => x.VolumeName == volumeName);
                var newEntryVolume = newEntryVolumes.Find(x => x.VolumeName == volumeName);

                if (newEntryVolume.UtcCreatedTimestamp > existedVolume.UtcCreatedTimestamp)
                {
                    existedEntry.VolumeImageIds.Remove(existedVolume.Id);
                    existedEntry.VolumeImageIds.Add(newEntryVolume.Id);
                }
            }
        }

        /// <summary>
        /// Adds the image ids of volume names not yet in the entry. Example: an existing entry {C:}
        /// and a new request {C:, D:} adds the D: image id.
        /// </summary>
        private static void MergeDifferentVolumes(IExportQueueEntry existedEntry, List<IVolumeImage> existedVolumes, List<IVolumeImage> newEntryVolumes)
        {
            var differentVolumes = newEntryVolumes.Select(x => x.VolumeName).Except(existedVolumes.Select(x => x.VolumeName));
            foreach (var volumeName in differentVolumes)
            {
                existedEntry.VolumeImageIds.Add(newEntryVolumes.Find(x => x.VolumeName == volumeName).Id);
            }
        }

        /// <summary>
        /// Throws, listing the virtual machine names, when any queued Azure deploy uses the
        /// subscription whose certificate is being deleted. A snapshot of the deploy queue is used,
        /// so no lock is held while the error message is built.
        /// </summary>
        private void OnManagementCertificateDeleting(object sender, ManagementCertificatesEventArgs eventArgs)
        {
            var deployTasksToUseCertificate = GetDeployQueueContents().Select(e => e.DeployCloudVirtualMachineJobRequest.Configuration).OfType<WindowsAzureVirtualMachineDeploymentConfiguration>()
                                                                .Where(c => c.SubscriptionId == eventArgs.SubscriptionId).ToList();
            if (deployTasksToUseCertificate.Any())
            {
                var vmNames = string.Join(", ", deployTasksToUseCertificate.Select(cd => cd.VirtualMachineName));
                var errorMessage = SafeFormatter.Format(CoreCloudLocalization.Culture, CoreCloudLocalization.ManagementCertificateInUse, vmNames);
                throw new InvalidOperationException(errorMessage);
            }
        }

        /// <summary>
        /// A single logger shared by every instance of the class.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
