/*
 * Checks a per-agent daily transfer limit before handing a queued transfer to the base queue
 * service, but only when the version's transfer limitations are enabled. The override counts the
 * agent's running transfer jobs started since UTC midnight and compares that count with
 * MaxSnapshotsPerDay. At or above the limit, it logs the skip, raises a skip event and throws an
 * ApplianceRestrictionException. A StorageConnectionException while counting is also rethrown as
 * that restriction exception. The base TryStartNextTransfer runs only if none of these exceptions
 * is thrown.
 */
using System;
using System.Globalization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Storage;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Transfer.Queuing.Contracts;
using Replay.Core.Implementation.Transfer.Validation.Contracts;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Transfer.Queuing.Implementation
{
    [RestoreAfter(typeof(ILicenseService))]
    public class LimitedTransferQueueService : TransferQueueService
    {
        private IVersionLimitationManager _versionLimitationManager;
        private IBackgroundJobInfoRetriever _backgroundJobInfoRetriever;
        private IAgentsProvider _agentsProvider;
        
        /// <summary>
        /// The version limitation manager and job info retriever are kept only for the override
        /// below, while the agents provider is also passed to the base.
        /// </summary>
        public LimitedTransferQueueService(
            IAgentsProvider agentsProvider, 
            ILicenseService licenseService,
            IEventGenerator eventGenerator,
            IBackgroundJobService backgroundJobService,
            IConfigurationService configurationService,
            ITransferRequestValidatorFactory transferRequestValidatorFactory,
            IQueueEntryPromoter queueEntryPromoter,
            ITransferRequestEventDetailInfoSelector transferRequestEventDetailInfoSelector,
            IBackgroundJobsProvider backgroundJobsProvider,
            IBackgroundJobInfoRetriever backgroundJobInfoRetriever,
            ITransferRequestConverter transferRequestConverter,
            IExchangeService exchangeService,
            IVersionLimitationManager versionLimitationManager) 
            : base(agentsProvider, licenseService, eventGenerator, backgroundJobService, configurationService, 
            transferRequestValidatorFactory, queueEntryPromoter, transferRequestEventDetailInfoSelector,
            backgroundJobsProvider, transferRequestConverter, exchangeService)
        {
            _versionLimitationManager = versionLimitationManager;
            _agentsProvider = agentsProvider;
            _backgroundJobInfoRetriever = backgroundJobInfoRetriever;
        }

        /// <summary>
        /// Throws instead of returning when the limit is hit or the job store is unreachable, so
        /// callers see a refused start as an exception.
        /// </summary>
        protected override void TryStartNextTransfer(TransferQueueEntry entry)
        {
            if (_versionLimitationManager.VersionLimitation.TransferLimitations.IsEnabled())
            {
                try
                {
                    // The filter is one agent, transfer jobs only, status Running, and start time
                    // since today's UTC midnight.
                    var searchParameters = new BackgroundJobSearchParameters
                    {
                        AgentIds = new AgentIdsCollection { entry.Request.AgentId },
                        JobTypes = new BackgroundJobTypeCollection { BackgroundJobType.Transfer },
                        MinStartTime = DateTime.UtcNow.Date,
                        JobStatusFlags = JobStatusFlags.Running
                    };

                    int todayJobsCount = _backgroundJobInfoRetriever.GetMatchingJobsCount(searchParameters);
                    // The comparison uses >=, so with a limit of 3 and 3 matching jobs, the next
                    // transfer is refused.
                    if (todayJobsCount >= _versionLimitationManager.VersionLimitation.TransferLimitations.MaxSnapshotsPerDay)
                    {
                        TransferQueueLogger.TransferSkipped(entry);
                        GenerateEvent<TransferSkippedLicenseLimitReachedEvent>(entry.Request.AgentId, null, null, null);

                        // Looks up the agent's display name by indexing ProtectedAgents with the
                        // request's agent id, for use in the message.
                        var agentName = _agentsProvider.ProtectedAgents[entry.Request.AgentId].DisplayName;
                        var format = SafeFormatter.Format(CultureInfo.CurrentCulture,
                            "The transfer of the {0} on '{1}' has been skipped because max snapshots per day limit has been reached", entry.Request.VolumeNames, agentName);
                        throw new ApplianceRestrictionException(format);
                    }
                }
                catch (StorageConnectionException e)
                {
                    TransferQueueLogger.CannotStartTransfer(entry);
                    // This message is formatted with the transfer localization culture, while the
                    // limit message above uses the current culture.
                    var format = SafeFormatter.Format(TransferLocalization.Culture,
                        TransferLocalization.TransferCannotStartMongoUnreachable, _versionLimitationManager.VersionLimitation.ProductAlias);
                    throw new ApplianceRestrictionException(format, e);
                }
            }
            // Reached when limitations are disabled or the count is below the limit.
            base.TryStartNextTransfer(entry);
        }
    }
}
