/*
 * Runs transaction-log truncation for SQL Server and Exchange on protected agents, either on
 * demand through ForceLogTruncation or as a nightly job that Initialize registers with the nightly
 * jobs service. Both paths end in StartLogTruncation. It checks that the machine is running, reads
 * cached metadata and narrows the requested targets to what is installed and supported. It then
 * maps those targets onto protection groups whose volumes hold SQL databases or Exchange mail
 * stores, and queues one truncation transfer per group. Skips, forced starts and finished runs are
 * reported as events, and the finish is raised from each queue entry's Ended handler. Nightly
 * settings are read from and written to each agent's SQL and Exchange configuration; in the
 * getter, Guid.Empty means an aggregate over all selected agents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.LogTruncation;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.LogTruncation;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Sql;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.NightlyJobs;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.LogTruncation
{
    /// <summary>
    /// The only instance state is the set of injected dependencies, assigned once in the
    /// constructor and never reassigned, so calls share no mutable data of their own.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I need it all")]
    public class LogTruncationService : BaseService, ILogTruncationService
    {
        /// <summary>
        /// One logger is shared by all instances, because the field is static.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly INightlyJobsService _nightlyJobsService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly ITransferRequester _transferRequester;
        private readonly IEventGenerator _eventGenerator;
        private readonly Replay.Common.Contracts.Metadata.ICommonMetadataService _commonMetadataService;
        /// <summary>
        /// Consulted only when an agent has no cached metadata, so that nightly agent selection can
        /// still decide from the latest recovery point.
        /// </summary>
        private readonly IAgentsRecoveryPointsProvider _agentsRecoveryPointsProvider;
        /// <summary>
        /// Used only to force a metadata refresh before the reachability and power-state checks.
        /// </summary>
        private readonly IMetadataCacheService _metadataCacheService;

        /// <summary>
        /// Stores each dependency as given, with no null checks, so a null dependency only fails
        /// when the member that uses it is first called.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I need it all")]
        public LogTruncationService(INightlyJobsService nightlyJobsService, ITransferRequester transferRequester, IAgentsProvider agentsProvider, IEventGenerator eventGenerator, Replay.Common.Contracts.Metadata.ICommonMetadataService commonMetadataService, IAgentsRecoveryPointsProvider agentsRecoveryPointsProvider, IMetadataCacheService metadataCacheService)
        {
            _nightlyJobsService = nightlyJobsService;
            _agentsProvider = agentsProvider;
            _eventGenerator = eventGenerator;
            _transferRequester = transferRequester;
            _commonMetadataService = commonMetadataService;
            _agentsRecoveryPointsProvider = agentsRecoveryPointsProvider;
            _metadataCacheService = metadataCacheService;
        }

        /// <summary>
        /// Builds a new collection on every read. It holds the two job ids that the registration in
        /// Initialize covers and that the settings getter's error message lists.
        /// </summary>
        public static NightlyJobIdCollection LogTruncationNightlyJobs => new NightlyJobIdCollection(new[] { NightlyJobId.LogTruncationForSql, NightlyJobId.LogTruncationForExchange });

        /// <summary>
        /// Passing Guid.Empty as the transaction id marks the run as forced, so StartLogTruncation
        /// raises a forced event per protection group. CancellationToken.None means the end events
        /// are never suppressed. A null queue entry throws straight to the caller here, because
        /// nothing on this path catches it.
        /// </summary>
        public virtual void ForceLogTruncation(IProtectedAgent agent, TargetComponentTypes target = TargetComponentTypes.Sql | TargetComponentTypes.Exchange)
        {
            _logger.Debug("Forcing log truncation for agent '{0}'({1}).", agent.DisplayName, agent.Id);

            StartLogTruncation(agent, target, Guid.Empty, CancellationToken.None);
        }

        /// <summary>
        /// The base initialization runs before registration. After that, the nightly service calls
        /// back into the private selector, starter and settings methods below.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            _nightlyJobsService.RegisterNightlyJob(new NightlyJobDescriptor(
                StartLogTruncationAsNightlyJob,
                SelectAgentsForLogTruncationNightlyJob,
                LogTruncationNightlyJobSettingsGetter,
                LogTruncationNightlyJobSettingsSetter,
                NightlyJobPriority.LogTruncation,
                LogTruncationNightlyJobs,
                true,
                false,
                false));
        }

        /// <summary>
        /// Dispatches on the job id. Any id other than the two truncation jobs throws, and the
        /// message lists both valid ids next to the one received.
        /// </summary>
        protected virtual NightlySettings LogTruncationNightlyJobSettingsGetter(NightlyJobId nightlyJobId, Guid agentId)
        {
            if (nightlyJobId == NightlyJobId.LogTruncationForSql)
            {
                return GetNightlyJobSettingsForSql(agentId);
            }

            if (nightlyJobId == NightlyJobId.LogTruncationForExchange)
            {
                return GetNightlyJobSettingsForExchange(agentId);
            }

            throw new InvalidOperationException(SafeFormatter.Format(NightlyJobsLocalization.Culture, NightlyJobsLocalization.NightlyJobSettingsAccessedForWrongNightlyJob, string.Join(", ", LogTruncationNightlyJobs), nightlyJobId));
        }

        /// <summary>
        /// When the agent id is Guid.Empty, nothing is changed. Otherwise the enable flag goes to
        /// the SQL or the Exchange configuration, depending on the job id. Both operands of the
        /// &amp;&amp; read the same settings object.
        /// </summary>
        protected virtual void LogTruncationNightlyJobSettingsSetter(NightlyJobId nightlyJobId, Guid agentId, NightlySettings settings)
        {
            var logTruncationSettings = settings as LogTruncationSettings;

            if (agentId != Guid.Empty)
            {
                IAgent agent = _agentsProvider.AllKnownAgents[agentId];

                if (nightlyJobId == NightlyJobId.LogTruncationForSql)
                {
                    agent.Configuration.SqlSettings.Change(config => config.EnableNightlyLogTruncation = settings.IsNightlyJobEnabled && logTruncationSettings.IsNightlyJobEnabled, true);
                }

                if (nightlyJobId == NightlyJobId.LogTruncationForExchange)
                {
                    agent.Configuration.ExchangeSettings.Change(config => config.EnableNightlyLogTruncation = settings.IsNightlyJobEnabled && logTruncationSettings.IsNightlyJobEnabled, true);
                }
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "TO DO")]
        private void StartLogTruncation(IProtectedAgent agent, TargetComponentTypes target, Guid nightlyJobTransactionId, CancellationToken cancellationToken)
        {
            // The checks below run in a fixed order, and each early return ends the run for the
            // whole agent before any transfer is queued.
            _logger.Debug("Starting log truncation for agent '{0}' ({1}). Truncating logs for {2}.", agent.DisplayName, agent.Id, target);

            // Before anything else, ValidateMachineIsRunning forces a metadata cache refresh, so
            // the cached metadata read on the next step reflects that refresh.
            if (!ValidateMachineIsRunning(agent))
            {
                NotifyAgentLogTruncationSkipped(agent.DisplayName, agent.Id, target, LogTruncationLocalization.MachineIsOffline);
                return;
            }

            // Missing metadata ends the run with only a debug log line, and no skip event is
            // raised.
            AgentMetadata agentMetadata = agent.GetCachedMetadata(false);
            if (agentMetadata == null)
            {
                _logger.Debug("Failed to retrieve the agent's metadata from the cache.");
                return;
            }

            // ESX virtual machines whose host reports no truncation support are skipped with an
            // event. Non-ESX agents do not go through this check.
            var esxAgent = agent as IEsxVirtualMachineAgent;
            if (esxAgent != null && !esxAgent.IsLogTruncationSupported)
            {
                NotifyAgentLogTruncationSkipped(agent.DisplayName, agent.Id, target, LogTruncationLocalization.LogTruncationIsNotSupportedForEsxiHostServerVersion);
                return;
            }

            // Agentless protection covers ESX and Hyper-V virtual machines. For them the
            // validation below widens the targets to both SQL and Exchange, whatever was
            // requested.
            bool isAgentlessProtection = agent.AgentType == AgentType.EsxVirtualMachine || agent.AgentType == AgentType.HyperVVirtualMachine;

            // The validation may clear bits of target through ref and raises its own skip event
            // where it reports one, so this caller returns without notifying.
            if (!ValidateAndNotifyLogTruncationTargets(agentMetadata, isAgentlessProtection, ref target))
            {
                return;
            }

            // Each tuple pairs a group with the subset of targets found on its volumes. A null
            // result and an empty list get the same skip event.
            IEnumerable<Tuple<TargetComponentTypes, AgentProtectionGroupConfiguration>> protectionGroups = GetProtectionGroupsForLogTruncation(agent, agentMetadata, target);
            if (protectionGroups == null || !protectionGroups.Any())
            {
                _logger.Debug("There are no suitable protection groups for '{0}', nothing to do.", target);
                NotifyAgentLogTruncationSkipped(agent.DisplayName, agent.Id, target, LogTruncationLocalization.NoSuitableProtectionGroupFound);
                return;
            }

            foreach (Tuple<TargetComponentTypes, AgentProtectionGroupConfiguration> protectionGroup in protectionGroups)
            {
                // One transfer is queued per group, carrying the nightly transaction id through. A
                // null entry throws and stops the groups that follow. On the nightly path that
                // exception is caught and logged per agent.
                ITransferQueueEntry entry = _transferRequester.ForceLogTruncation(agent, protectionGroup.Item2, protectionGroup.Item1, nightlyJobTransactionId);
                if (entry == null)
                {
                    throw new ReplayException(LogTruncationLocalization.TransferQueueEntryIsNull);
                }

                TransferQueueEntryInfo entryInfo = entry.ExtractInfo();
                // Prefers the transfer job's id and falls back to the transfer id when the entry
                // has no job info. This id goes into the log context and the events.
                Guid jobId = entryInfo.TransferJobInfo != null ? entryInfo.TransferJobInfo.Id : entryInfo.TransferId;
                // Produces "<jobId>:LogTruncation", which is pushed as the "Job Id" diagnostic
                // context so that log lines inside the scope carry it.
                string logMessage = SafeFormatter.Format(CultureInfo.InvariantCulture, "{0}:{1}", jobId, BackgroundJobType.LogTruncation);

                using (NDLC.Push("Job Id", logMessage))
                {
                    // Only forced runs (empty transaction id) raise the forced event. Nightly runs
                    // raise only the end events.
                    if (nightlyJobTransactionId == Guid.Empty)
                    {
                        // The event reports the agent-level target set held in target, not the
                        // group's own subset in Item1.
                        NotifyAgentLogTruncationForcedForProtectionGroup(agent.DisplayName, agent.Id, entry.Request.VolumeNames, target, jobId, isAgentlessProtection);
                    }

                    // The handler runs later, when the transfer ends, after the scope above has
                    // been disposed, so it pushes the job context again. A cancelled nightly token
                    // suppresses the end event entirely.
                    entry.Ended += (sender, _) =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        using (NDLC.Push("Job Id", logMessage))
                        {
                            NotifyAgentLogTruncationEndedForProtectionGroup(agent.DisplayName, agent.Id, entry.Request.VolumeNames, target, entry.Status, jobId, isAgentlessProtection);
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Returns false when the agent cannot be reached, when an ESX VM is powered off, or when a
        /// Hyper-V VM is in any state other than Running. Other metadata types only need to be
        /// reachable.
        /// </summary>
        private bool ValidateMachineIsRunning(IProtectedAgent agent)
        {
            _metadataCacheService.ForceAgentMetadataCacheUpdate(agent.Id, false);

            if (!agent.IsReachable())
            {
                return false;
            }

            AgentMetadata metadata = agent.GetCachedMetadata(true);
            var esxMetadata = metadata as AgentMetadataEsxVirtualMachine;
            var hyperVMetadata = metadata as AgentMetadataHyperVVirtualMachine;

            if ((esxMetadata != null && !esxMetadata.IsPoweredOn) ||
                (hyperVMetadata != null && hyperVMetadata.MachineState != HyperVVirtualMachineState.Running))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when the agent has no protection configuration. The caller treats that the
        /// same as having no groups.
        /// </summary>
        private static IEnumerable<AgentProtectionGroupConfiguration> GetAllAgentProtectionGroups(IProtectedAgent agent)
        {
            AgentProtectionConfiguration protectionConfiguration = agent.Configuration.OfProtection.Get();
            return protectionConfiguration?.ProtectionGroups;
        }

        /// <summary>
        /// For each group, ORs together the targets of every available volume the group contains.
        /// Example: available (Sql, volume A) and (Exchange, volume C); a group of A and B gets
        /// Sql, and a group of B alone gets 0. Groups left at 0 get an informational skip event and
        /// are left out. Returns null when there are no groups at all.
        /// </summary>
        private IEnumerable<Tuple<TargetComponentTypes, AgentProtectionGroupConfiguration>> GetProtectionGroupsForLogTruncation(IProtectedAgent agent, AgentMetadata agentMetadata, TargetComponentTypes targets)
        {
            IEnumerable<AgentProtectionGroupConfiguration> allProtectionGroups = GetAllAgentProtectionGroups(agent);
            if (allProtectionGroups == null || !allProtectionGroups.Any())
            {
                return null;
            }

            IList<Tuple<TargetComponentTypes, VolumeName>> availableVolumes = GetAgentVolumeGroupsAvailableForLogTruncation(agentMetadata, targets);
            var result = new List<Tuple<TargetComponentTypes, AgentProtectionGroupConfiguration>>();

            foreach (AgentProtectionGroupConfiguration protectionGroup in allProtectionGroups)
            {
                TargetComponentTypes groupTargets = 0;

                foreach (Tuple<TargetComponentTypes, VolumeName> volume in availableVolumes)
                {
                    if (protectionGroup.VolumeNames.Contains(volume.Item2))
                    {
                        groupTargets |= volume.Item1;
                    }
                }

                if (groupTargets == 0)
                {
                    _logger.Debug("There is no suitable truncation targets in '{0}' protection group", protectionGroup.VolumeNames.AsVolumeNames());
                    // The SQL message is chosen only when targets is exactly Sql. Any other value,
                    // Sql|Exchange included, gets the Exchange message.
                    string reason = targets == TargetComponentTypes.Sql ? LogTruncationLocalization.ThereWereNoVolumesWithSQLTruncateTarget : LogTruncationLocalization.ThereWereNoVolumesWithExchangeTruncateTarget;
                    NotifyAgentLogTruncationSkippedForProtectionGroup(agent.DisplayName, agent.Id, protectionGroup.VolumeNames, targets, reason, false);
                }
                else
                {
                    result.Add(new Tuple<TargetComponentTypes, AgentProtectionGroupConfiguration>(groupTargets, protectionGroup));
                }
            }

            _logger.Debug("Got {0} protection groups for agent '{1}' ({2}).", result.Count, agentMetadata.HostName, agentMetadata.AgentId);
            return result;
        }

        /// <summary>
        /// Only the requested flags are tested. A volume counts for SQL when any instance on it has
        /// a database, and for Exchange when it has a mail store directly or inside a legacy
        /// storage group. Volumes with neither are dropped.
        /// </summary>
        private IList<Tuple<TargetComponentTypes, VolumeName>> GetAgentVolumeGroupsAvailableForLogTruncation(AgentMetadata agentMetadata, TargetComponentTypes target)
        {
            IEnumerable<VolumeComponents> volumeComponents = _commonMetadataService.GetVolumeComponentsFromAgentMetadata(agentMetadata);
            var result = new List<Tuple<TargetComponentTypes, VolumeName>>();

            foreach (VolumeComponents components in volumeComponents)
            {
                TargetComponentTypes volumeTargets = 0;

                if (target.HasFlag(TargetComponentTypes.Sql) &&
                    components.SqlServerComponents != null &&
                    components.SqlServerComponents.Instances.SelectMany(i => i.Databases).Any())
                {
                    volumeTargets |= TargetComponentTypes.Sql;
                }

                if (target.HasFlag(TargetComponentTypes.Exchange) &&
                    components.ExchangeComponents != null &&
                    (components.ExchangeComponents.MailStores.Any() || components.ExchangeComponents.LegacyStorageGroups.SelectMany(sg => sg.MailStores).Any()))
                {
                    volumeTargets |= TargetComponentTypes.Exchange;
                }

                if (volumeTargets != 0)
                {
                    result.Add(new Tuple<TargetComponentTypes, VolumeName>(volumeTargets, components.VolumeName));
                }
            }

            return result;
        }

        private bool ValidateAndNotifyLogTruncationTargets(AgentMetadata metadata, bool isAgentlessProtection, ref TargetComponentTypes targets)
        {
            if (targets == 0)
            {
                return false;
            }

            if (isAgentlessProtection)
            {
                targets = TargetComponentTypes.Sql | TargetComponentTypes.Exchange;
            }

            if (targets.HasFlag(TargetComponentTypes.Exchange) && !metadata.IsExchangeInstalled)
            {
                _logger.Debug("There isn't any exchange server installed on the agent with id '{0}'. Log truncation for exchange server will not be performed.", metadata.AgentId);
                targets &= ~TargetComponentTypes.Exchange;
            }

            if (targets.HasFlag(TargetComponentTypes.Sql) && !metadata.IsSqlServerInstalled)
            {
                _logger.Debug("There isn't any sql server installed on the agent with id '{0}'. Log truncation for sql server will not be performed.", metadata.AgentId);
                targets &= ~TargetComponentTypes.Sql;
            }

            // Exchange is only dropped for platform support when the Exchange metadata and its
            // server details are present. Missing details leave the flag set.
            if (targets.HasFlag(TargetComponentTypes.Exchange) &&
                metadata.ExchangeMetadata != null &&
                metadata.ExchangeMetadata.IsExchangeInstalled &&
                metadata.ExchangeMetadata.ExchangeServer != null &&
                !metadata.ExchangeMetadata.IsSupportedPlatform)
            {
                _logger.Debug("Exchange server on the agent with id '{0}' has not supported platform. Log truncation for exchange server will not be performed.", metadata.AgentId);
                targets &= ~TargetComponentTypes.Exchange;

                // When removing Exchange empties the set, the more specific reason naming the
                // server version and platform is reported instead of the generic one below.
                if (targets == 0)
                {
                    var version = metadata.ExchangeMetadata.ExchangeServer.Version;
                    var platform = metadata.ExchangeMetadata.ExchangeServer.Platform;
                    string serverDescription = SafeFormatter.Format(LogTruncationLocalization.Culture, "{0} {1}", version.ToLocalizedString(), platform.ToLocalizedString());
                    string reason = SafeFormatter.Format(LogTruncationLocalization.Culture, LogTruncationLocalization.LogTruncationIsNotSupportedForExchangeServerVersion, serverDescription);
                    NotifyAgentLogTruncationSkipped(metadata.HostName, metadata.AgentId, TargetComponentTypes.Exchange, reason);
                    return false;
                }
            }

            if (targets == 0)
            {
                // This is reached with targets equal to 0, so the event's target display name is
                // empty.
                NotifyAgentLogTruncationSkipped(metadata.HostName, metadata.AgentId, targets, LogTruncationLocalization.ThereAreNotAnyExchangeOrSqlServers);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The SQL job takes agents with SQL installed, plus cluster agents with any node that has
        /// SQL. The Exchange job takes agents with Exchange installed. A null id or any other id
        /// selects no agents. The query is deferred, so every enumeration re-reads the agents and
        /// their metadata.
        /// </summary>
        private IEnumerable<Guid> SelectAgentsForLogTruncationNightlyJob(NightlyJobId? nightlyJobId)
        {
            return _agentsProvider.ProtectedAgents.Values
                .Where(a => ((IsClusterWithNodesSuitableForSqlLogTruncation(a) || IsSqlServerInstalled(a)) && nightlyJobId == NightlyJobId.LogTruncationForSql) ||
                            (IsSuitableForExchangeLogTruncation(a) && nightlyJobId == NightlyJobId.LogTruncationForExchange))
                .Select(a => a.Id);
        }

        /// <summary>
        /// Returns false for non-cluster agents. A cluster qualifies when at least one of its node
        /// agents has SQL installed.
        /// </summary>
        private bool IsClusterWithNodesSuitableForSqlLogTruncation(IAgent agent)
        {
            var clusterAgent = agent as IClusterAgent;
            return clusterAgent != null && clusterAgent.ClusterNodeAgents.Any(IsSqlServerInstalled);
        }

        private bool IsSqlServerInstalled(IAgent agent)
        {
            // Cached metadata comes first, and the latest recovery point metadata is the fallback.
            // When neither exists, the agent is treated as not having SQL.
            AgentMetadata metadata = agent.GetCachedMetadata(false) ?? _agentsRecoveryPointsProvider.GetLatestMetadataFromRecoveryPoints(agent.Id, true);
            return metadata != null && metadata.IsSqlServerInstalled;
        }

        private bool IsSuitableForExchangeLogTruncation(IAgent agent)
        {
            AgentMetadata metadata = agent.GetCachedMetadata(false) ?? _agentsRecoveryPointsProvider.GetLatestMetadataFromRecoveryPoints(agent.Id, true);
            return metadata != null && metadata.IsExchangeInstalled;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Continue execution for other agents")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I need it all")]
        private IEnumerable<Guid> StartLogTruncationAsNightlyJob(CancellationToken cancellationToken, Guid nightlyJobTransactionId, IEnumerable<Guid> agentIds)
        {
            agentIds.Select(x => _agentsProvider.ProtectedAgents[x]).ForEach(agent =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Starts from both targets and removes any target that is disabled in settings
                    // or missing from the summary metadata. Example: SQL enabled, Exchange
                    // disabled, SQL installed: only Sql is passed on.
                    TargetComponentTypes targets = TargetComponentTypes.Sql | TargetComponentTypes.Exchange;
                    AgentSummaryMetadata summaryMetadata = agent.GetCachedSummaryMetadata();
                    AgentSqlSettings sqlSettings = agent.Configuration.SqlSettings.Get();
                    AgentExchangeServerSettings exchangeSettings = agent.Configuration.ExchangeSettings.Get();

                    // With no summary metadata the agent is reported offline for both targets and
                    // skipped.
                    if (summaryMetadata == null)
                    {
                        NotifyAgentLogTruncationSkipped(agent.DisplayName, agent.Id, targets, LogTruncationLocalization.MachineIsOffline);
                        return;
                    }

                    if (!sqlSettings.EnableNightlyLogTruncation)
                    {
                        targets &= ~TargetComponentTypes.Sql;
                        _logger.Debug("Sql log truncation for the agent '{0}' was skipped since it is disabled", agent.DisplayName);
                    }

                    if (!exchangeSettings.EnableNightlyLogTruncation)
                    {
                        targets &= ~TargetComponentTypes.Exchange;
                        _logger.Debug("Exchange log truncation for the agent '{0}' was skipped since it is disabled", agent.DisplayName);
                    }

                    if (!summaryMetadata.IsSqlServerInstalled && targets.HasFlag(TargetComponentTypes.Sql))
                    {
                        targets &= ~TargetComponentTypes.Sql;
                        _logger.Debug("SQL service is not installed on the agent '{0}'. Log truncation will be skipped for SQL", agent.DisplayName);
                    }

                    if (!summaryMetadata.IsExchangeInstalled && targets.HasFlag(TargetComponentTypes.Exchange))
                    {
                        targets &= ~TargetComponentTypes.Exchange;
                        _logger.Debug("Exchange service is not installed on the agent '{0}'. Log truncation will be skipped for Exchange", agent.DisplayName);
                    }

                    // Even when every target has been removed, this call still refreshes the
                    // metadata cache and may report the machine offline. The zero check inside the
                    // validation then ends the run without any event.
                    StartLogTruncation(agent, targets, nightlyJobTransactionId, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, "Failed to start log truncation for agent '{0}'", agent.DisplayName);
                }
            });

            // Returns an empty sequence whatever happened for the agents.
            return Enumerable.Empty<Guid>();
        }

        /// <summary>
        /// HasFlag with the combined value needs both bits, so the agentless warning is attached
        /// only when SQL and Exchange are both targeted on an agentless machine.
        /// </summary>
        private void NotifyAgentLogTruncationForcedForProtectionGroup(string agentDisplayName, Guid agentId, IEnumerable<VolumeName> volumes, TargetComponentTypes targets, Guid? jobId, bool isAgentlessProtection)
        {
            string volumesDisplayName = GetVolumeImagesGroupDisplayName(volumes);
            string targetsDisplayName = GetLogTruncationTargetsDisplayName(targets);
            string warningMessage = isAgentlessProtection && targets.HasFlag(TargetComponentTypes.Sql | TargetComponentTypes.Exchange) ? LogTruncationLocalization.AgentlessLogTruncationWarning : string.Empty;

            _logger.Debug("The {0} log truncation for agent '{1}' ({2}) on volumes '{3}' has been forced.", targetsDisplayName, agentDisplayName, agentId, volumesDisplayName);

            _eventGenerator.GenerateEvent<AgentLogTruncationForcedEvent, AgentLogTruncationDetailsInfo>(new AgentLogTruncationDetailsInfo(agentId)
            {
                VolumeNames = volumesDisplayName,
                LogTruncationTargets = targetsDisplayName,
                JobId = jobId,
                WarningMessage = warningMessage
            });
        }

        /// <summary>
        /// Raises the agent-level skip event with the reason text. A zero target set gives an empty
        /// target name.
        /// </summary>
        private void NotifyAgentLogTruncationSkipped(string agentDisplayName, Guid agentId, TargetComponentTypes targets, string reason)
        {
            string targetsDisplayName = GetLogTruncationTargetsDisplayName(targets);

            _logger.Debug("The log truncation for agent '{0}' ({1}) has been skipped, because {2}.", agentDisplayName, agentId, reason);

            var detailsInfo = new AgentLogTruncationSkippedDetailsInfo(agentId, reason)
            {
                LogTruncationTargets = targetsDisplayName
            };
            _eventGenerator.GenerateEvent<AgentLogTruncationSkippedEvent, AgentLogTruncationSkippedDetailsInfo>(detailsInfo);
        }

        /// <summary>
        /// isWarn picks the abnormal event over the informational one. The caller shown here passes
        /// false.
        /// </summary>
        private void NotifyAgentLogTruncationSkippedForProtectionGroup(string agentDisplayName, Guid agentId, IEnumerable<VolumeName> volumes, TargetComponentTypes targets, string reason, bool isWarn = true)
        {
            string volumesDisplayName = GetVolumeImagesGroupDisplayName(volumes);
            string targetsDisplayName = GetLogTruncationTargetsDisplayName(targets);

            _logger.Debug("The {0} log truncation for agent '{1}' ({2}) on volumes '{3}' has been skipped, because {4}.", new object[] { targetsDisplayName, agentDisplayName, agentId, volumesDisplayName, reason });

            var detailsInfo = new AgentLogTruncationSkippedDetailsInfo(agentId, reason)
            {
                VolumeNames = volumesDisplayName,
                LogTruncationTargets = targetsDisplayName
            };

            if (isWarn)
            {
                _eventGenerator.GenerateEvent<AgentLogTruncationSkippedAbnormalEvent, AgentLogTruncationSkippedDetailsInfo>(detailsInfo);
            }
            else
            {
                _eventGenerator.GenerateEvent<AgentLogTruncationSkippedInfoEvent, AgentLogTruncationSkippedDetailsInfo>(detailsInfo);
            }
        }

        /// <summary>
        /// Only the Canceled, Failed and Completed statuses raise an event. Any other status is
        /// logged at debug level and nothing more.
        /// </summary>
        private void NotifyAgentLogTruncationEndedForProtectionGroup(string agentDisplayName, Guid agentId, IEnumerable<VolumeName> volumes, TargetComponentTypes targets, TransferQueueEntryStatus status, Guid? jobId, bool isAgentlessProtection)
        {
            string volumesDisplayName = GetVolumeImagesGroupDisplayName(volumes);
            string targetsDisplayName = GetLogTruncationTargetsDisplayName(targets);
            string warningMessage = isAgentlessProtection && targets.HasFlag(TargetComponentTypes.Sql | TargetComponentTypes.Exchange) ? LogTruncationLocalization.AgentlessLogTruncationWarning : string.Empty;

            _logger.Debug("The {0} log truncation for agent '{1}' ({2}) on volumes '{3}' has been {4}.", new object[] { targetsDisplayName, agentDisplayName, agentId, volumesDisplayName, status });

            var detailsInfo = new AgentLogTruncationDetailsInfo(agentId)
            {
                VolumeNames = volumesDisplayName,
                LogTruncationTargets = targetsDisplayName,
                JobId = jobId,
                WarningMessage = warningMessage
            };

            switch (status)
            {
                case TransferQueueEntryStatus.Canceled:
                    _eventGenerator.GenerateEvent<AgentLogTruncationCanceledEvent, AgentLogTruncationDetailsInfo>(detailsInfo);
                    break;
                case TransferQueueEntryStatus.Failed:
                    _eventGenerator.GenerateEvent<AgentLogTruncationFailedEvent, AgentLogTruncationDetailsInfo>(detailsInfo);
                    break;
                case TransferQueueEntryStatus.Completed:
                    _eventGenerator.GenerateEvent<AgentLogTruncationCompletedEvent, AgentLogTruncationDetailsInfo>(detailsInfo);
                    break;
            }
        }

        /// <summary>
        /// For a specific agent, returns that agent's own flag. For Guid.Empty, it is enabled when
        /// any agent selected for the SQL job has it on. Example: three selected agents, one of
        /// them enabled, gives true; no selected agents gives false.
        /// </summary>
        private NightlySettings GetNightlyJobSettingsForSql(Guid agentId)
        {
            if (agentId != Guid.Empty)
            {
                AgentSqlSettings sqlSettings = _agentsProvider.AllKnownAgents[agentId].Configuration.SqlSettings.Get();
                return new LogTruncationSettings { IsNightlyJobEnabled = sqlSettings.EnableNightlyLogTruncation };
            }

            IEnumerable<Guid> agentGuids = SelectAgentsForLogTruncationNightlyJob(NightlyJobId.LogTruncationForSql);
            IEnumerable<IAgent> agents = _agentsProvider.AllKnownAgents
                .Where(pair => agentGuids.Contains(pair.Key))
                .Select(pair => pair.Value);
            bool isEnabled = agents.Any(x => x.Configuration.SqlSettings.Get().EnableNightlyLogTruncation);

            return new LogTruncationSettings { IsNightlyJobEnabled = isEnabled };
        }

        /// <summary>
        /// Mirrors the SQL getter, but uses the Exchange job's agent selection and the Exchange
        /// settings flag.
        /// </summary>
        private NightlySettings GetNightlyJobSettingsForExchange(Guid agentId)
        {
            if (agentId != Guid.Empty)
            {
                AgentExchangeServerSettings exchangeSettings = _agentsProvider.AllKnownAgents[agentId].Configuration.ExchangeSettings.Get();
                return new LogTruncationSettings { IsNightlyJobEnabled = exchangeSettings.EnableNightlyLogTruncation };
            }

            IEnumerable<Guid> agentGuids = SelectAgentsForLogTruncationNightlyJob(NightlyJobId.LogTruncationForExchange);
            IEnumerable<IAgent> agents = _agentsProvider.AllKnownAgents
                .Where(pair => agentGuids.Contains(pair.Key))
                .Select(pair => pair.Value);
            bool isEnabled = agents.Any(x => x.Configuration.ExchangeSettings.Get().EnableNightlyLogTruncation);

            return new LogTruncationSettings { IsNightlyJobEnabled = isEnabled };
        }

        private static string GetVolumeImagesGroupDisplayName(IEnumerable<VolumeName> volumeNames)
        {
            return new VolumeNameCollection(volumeNames).ToString();
        }

        /// <summary>
        /// A zero target set maps to an empty string rather than a localized name.
        /// </summary>
        private static string GetLogTruncationTargetsDisplayName(TargetComponentTypes targets)
        {
            return targets == 0 ? string.Empty : targets.ToLocalizedString();
        }
    }
}
