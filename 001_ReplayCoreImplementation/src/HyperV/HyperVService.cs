/*
 * Validates Hyper-V hosts and clusters before they are used, and runs a nightly job that cleans
 * orphaned registry keys on protected Hyper-V servers. Initialize registers that job with the
 * nightly jobs service, which then calls back into the private delegates. One delegate lists
 * candidate cluster and standalone host ids, two read and write the enablement flag per agent or
 * service-wide, and the runner narrows the ids to servers that are due and drives each one through
 * a start-and-poll cycle on its agent client. Per-server state (last clean time, interval, enabled
 * flag) lives in each agent's protection settings, while the service-wide flag lives in this
 * service's own configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.HyperV;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Implementation.Export.Validation.HyperV;
using Replay.Core.Implementation.HyperV.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.HyperV
{
    public class HyperVService : ConfigurableService<HyperVConfiguration>, IHyperVService
    {
        public const string HyperVConfigurationName = "HyperVService";
        /// <summary>
        /// Seconds between registry clean status polls; the wait also ends early when the job's
        /// token is cancelled.
        /// </summary>
        private const int CleanStatusCheckIntervalInSeconds = 10;
        /// <summary>
        /// Servers whose last known agent major version is at or above this value are left out of
        /// the registry clean.
        /// </summary>
        private const int HyperVAgentlessWithoutAttachAgentVersion = 7;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IAgentsProvider _agentsProvider;
        private readonly INightlyJobsService _nightlyJobsService;
        private readonly IEventGenerator _eventGenerator;
        private readonly IHyperVValidationFactory _hyperVValidationFactory;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IHyperVWmiService _hyperVWmiService;

        public HyperVService(IConfigurationService configurationService,
                             IAgentsProvider agentsProvider,
                             INightlyJobsService nightlyJobsService,
                             IEventGenerator eventGenerator,
                             IHyperVValidationFactory hyperVValidationFactory,
                             IWmiWrapperFactory wmiWrapperFactory,
                             IWhiteLabelingService whiteLabelingService,
                             IHyperVWmiService hyperVWmiService)
            : base(configurationService, HyperVConfigurationName, true)
        {
            _agentsProvider = agentsProvider;
            _nightlyJobsService = nightlyJobsService;
            _eventGenerator = eventGenerator;
            _hyperVValidationFactory = hyperVValidationFactory;
            _wmiWrapperFactory = wmiWrapperFactory;
            _whiteLabelingService = whiteLabelingService;
            _hyperVWmiService = hyperVWmiService;
        }

        public override void Initialize()
        {
            base.Initialize();

            // Wires the job to this class's delegates: the runner, the provider of cluster and
            // host ids, and the settings getter and setter, under the registry clean priority and
            // job id. The base initialization runs first, so configuration is available before the
            // job can fire.
            var cleanOrphanedRegistryKeysDescriptor = new NightlyJobDescriptor(StartHyperVServersCleanOrphanedRegistryKeysAsNightlyJob,
                                                                               GetHyperVStandaloneHostsAndClusters,
                                                                               CleanOrphanedRegistryKeysSettingsGetter,
                                                                               CleanOrphanedRegistryKeysSettingsSetter,
                                                                               NightlyJobPriority.HyperVRegistryClean,
                                                                               new[] {NightlyJobId.HypervOrphanedRegistryClean},
                                                                               true,
                                                                               false,
                                                                               false);
            
            _nightlyJobsService.RegisterNightlyJob(cleanOrphanedRegistryKeysDescriptor);
        }

        public void ValidateHyperVServer(HyperVCredential hyperVCredential)
        {
            // The validators are chained in this order and run together by the final Validate
            // call. A failing check surfaces as an exception from that call.
            _hyperVValidationFactory.CreateHostNameValidator(hyperVCredential.HostName)
                                    .Combine(_hyperVValidationFactory.CreateCredentialsValidator(hyperVCredential))
                                    .Combine(new HyperVWindowsVersionValidator(hyperVCredential, _wmiWrapperFactory, _whiteLabelingService))
                                    .Combine(_hyperVValidationFactory.CreateHyperVIsInstalledValidator(hyperVCredential))
                                    .Combine(_hyperVValidationFactory.CreateServiceStateValidator(hyperVCredential))
                                    .Validate();
        }

        public void ValidateHyperVCluster(HyperVCredential hyperVCredential)
        {
            // A cluster must first pass every standalone server check against the host name it was
            // given.
            ValidateHyperVServer(hyperVCredential);

            // The host name is passed for both name arguments, so the WMI query targets the
            // address the user entered.
            var hyperVServerDescriptor = AgentDescriptor.GetHyperVServerDescriptor(hyperVCredential.UserName,
                                                                                   hyperVCredential.PasswordDecrypted,
                                                                                   hyperVCredential.HostName,
                                                                                   hyperVCredential.HostName,
                                                                                   8006u,
                                                                                   22u,
                                                                                   true);

            HyperVServerSummary hyperVServerSummary = _hyperVWmiService.GetWmiHyperVServerSummary(hyperVServerDescriptor);

            // A host that answers WMI but is not part of a cluster is rejected before any node is
            // checked.
            if (!hyperVServerSummary.IsClustered)
            {
                throw new HyperVException(SafeFormatter.Format(VirtualizationLocalization.Culture, HyperVLocalization.NotAClusterError));
            }

            // Every node reported by the cluster summary must resolve in DNS and have its cluster
            // service running, checked with the same user name and password as the entry host.
            foreach (var clusterNode in hyperVServerSummary.ClusterNodes)
            {
                HostNameValidator.ValidateDnsRecord(clusterNode.Name);
                ClusterServiceValidator.ValidateClusterServiceRunning(clusterNode.Name, hyperVCredential.UserName, hyperVCredential.PasswordDecrypted, _wmiWrapperFactory);
            }
        }

        /// <summary>
        /// Configuration changes need no runtime action here. The nightly settings are read back
        /// through ReadConfiguration when the job asks for them.
        /// </summary>
        protected override void ApplyConfiguration(HyperVConfiguration oldConfiguration, HyperVConfiguration newConfiguration)
        {
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns an empty sequence on every path. Per-server failures are not reported through
        /// the return value; they leave through the AggregateException thrown by
        /// CleanAgentsOrphanedRegistryKeys.
        /// </summary>
        private IEnumerable<Guid> StartHyperVServersCleanOrphanedRegistryKeysAsNightlyJob(CancellationToken token, Guid nightlyJobId, ICollection<Guid> agents)
        {
            if (!agents.Any())
            {
                _logger.Debug("Nightly orphaned registry keys clean for protected hyper-v servers has been skipped because no suitable agents were found");

                return Enumerable.Empty<Guid>();
            }

            // The incoming ids can be cluster ids as well as server ids; this call expands
            // clusters to their member servers and drops those not due for a clean.
            var targetAgents = SelectCleanRequiredHyperVServers(agents);

            if (!targetAgents.Any())
            {
                _logger.Debug("Nightly orphaned registry keys clean for protected hyper-v servers has been skipped because either no server is available or no server needs registry clean");

                return Enumerable.Empty<Guid>();
            }

            CleanAgentsOrphanedRegistryKeys(targetAgents, token);

            return Enumerable.Empty<Guid>();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We should not fail consequent jobs")]
        private static void CleanAgentsOrphanedRegistryKeys(ICollection<IHyperVServerAgent> targetAgents, CancellationToken cancellationToken)
        {
            var exceptions = new List<Exception>();

            foreach (var targetAgent in targetAgents)
            {
                var hyperVServerAgentClient = targetAgent.GetAgentClient() as IHyperVServerAgentClient;

                try
                {
                    // Starts the clean on the agent, then polls until the agent reports it
                    // finished, so servers are never cleaned concurrently.
                    hyperVServerAgentClient.CleanOrphanedRegistryKeys();

                    while (true)
                    {
                        if (hyperVServerAgentClient.GetRegistryCleanStatus().IsFinished)
                        {
                            break;
                        }

                        // Returns after the interval or as soon as cancellation is signalled. The
                        // following check then throws OperationCanceledException, which the catch
                        // below records like any other failure before the loop moves to the next
                        // agent.
                        cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(CleanStatusCheckIntervalInSeconds));
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // The status is fetched again after completion to read the failure reason. A
                    // reported failure rethrows the server-side exception, which is collected
                    // below and skips the timestamp update.
                    var error = hyperVServerAgentClient.GetRegistryCleanStatus().FailureReason;
                    
                    if (error != null)
                    {
                        throw error.ServerException.Exception;
                    }

                    // The last clean time is stored only after a clean succeeds. It uses local
                    // time, matching the DateTime.Now comparison in
                    // SelectCleanRequiredHyperVServers.
                    targetAgent.Configuration.HyperVServerProtectionSettings.Change((config) =>
                        {
                            config.LastRegistryClean = DateTime.Now;
                        }, true);
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                    _logger.ErrorException(e, "Nightly orphaned registry keys clean for protected hyper-v server {0} has been failed");
                }
            }

            if (exceptions.Any())
            {
                throw new AggregateException(exceptions);
            }
        }

        private ICollection<IHyperVServerAgent> SelectCleanRequiredHyperVServers(ICollection<Guid> agents)
        {
            // Starts with the servers named directly by id, then adds every server whose parent
            // cluster id is among the selected clusters.
            var targetAgents = _agentsProvider.HyperVServerAgents.Values.Where(a => agents.Contains(a.Id)).ToList();

            var hyperVClusterAgents = _agentsProvider.HyperVClusterAgents.Values
                                                     .Where(clusterAgent => agents.Contains(clusterAgent.Id))
                                                     .Select(clusterAgent => clusterAgent.Id);

            var hyperVServersFromClusters = _agentsProvider.HyperVServerAgents.Values
                                                           .Where(agent => hyperVClusterAgents.Contains(agent.ParentClusterId));

            targetAgents.AddRange(hyperVServersFromClusters);

            ICollection<IHyperVServerAgent> selectedAgents = new List<IHyperVServerAgent>();

            foreach (var targetAgent in targetAgents)
            {
                // Each candidate goes through three filters in order. A recent clean skips the
                // server before its reachability is checked, and the version check is reached only
                // for reachable servers.
                var lastCleanDateTime = targetAgent.Configuration.HyperVServerProtectionSettings.Get().LastRegistryClean;
                var cleanInterval = targetAgent.Configuration.HyperVServerProtectionSettings.Get().RegistryCleanInterval;

                // Protected server has been cleaned in last x days
                if (DateTime.Now - lastCleanDateTime < cleanInterval)
                {
                    // Example: with the last clean 3 days ago and a 7 day interval, 3 days is less
                    // than 7, so the server is skipped and a skipped event is raised.
                    _logger.Debug("Nightly orphaned registry keys clean for protected hyper-v server {0} will be skipped because last clean was performed less than {1} days ago", targetAgent.DisplayName, cleanInterval.Days);

                    var eventInfo = new HyperVEventRegistryCleanDetailsInfo(targetAgent.DisplayName)
                    {
                        Reason = SafeFormatter.Format(System.Globalization.CultureInfo.CurrentCulture, HyperVLocalization.LastCleanPerformedLessThenConfiguredTimePeriodAgoReason,
                                                             targetAgent.DisplayName, cleanInterval.Days)
                    };

                    _eventGenerator.GenerateEvent<HyperVAgentRegistryCleanSkippedEvent, HyperVEventRegistryCleanDetailsInfo>(eventInfo);

                    continue;
                }

                // Protected server is offline
                if (!targetAgent.IsReachable())
                {
                    _logger.Debug("Nightly orphaned registry keys clean for protected hyper-v server {0} will be skipped because agent is unreachable", targetAgent.DisplayName);

                    var eventInfo = new HyperVEventRegistryCleanDetailsInfo(targetAgent.DisplayName)
                    {
                        Reason = SafeFormatter.Format(System.Globalization.CultureInfo.CurrentCulture, HyperVLocalization.AgentIsUnreachableReason,
                                                                                      targetAgent.DisplayName)
                    };

                    _eventGenerator.GenerateEvent<HyperVAgentRegistryCleanSkippedEvent, HyperVEventRegistryCleanDetailsInfo>(eventInfo);

                    continue;
                }

                // Protected server version doesn't require registry clean
                if (targetAgent.LastKnownVersion.Major >= HyperVAgentlessWithoutAttachAgentVersion)
                {
                    _logger.Debug("Hyper-V server '{0}' version '{1}' doesn't require nightly orphaned registry keys clean so will be skipped.", targetAgent.DisplayName, targetAgent.LastKnownVersion);

                    continue;
                }

                selectedAgents.Add(targetAgent);
            }

            return selectedAgents;
        }

        /// <summary>
        /// A non-empty agent id targets a single agent: a cluster id is looked up first, otherwise
        /// the id is treated as a server. Only the enabled flag is copied from the incoming
        /// settings.
        /// </summary>
        private void CleanOrphanedRegistryKeysSettingsSetter(NightlyJobId nightlyJobId, Guid agentId, NightlySettings settings)
        {
            if (agentId != Guid.Empty)
            {
                if (_agentsProvider.HyperVClusterAgents.TryGetValue(agentId, out var clusterAgent))
                {
                    clusterAgent.Configuration.HyperVServerProtectionSettings.Change((s) =>
                    {
                        s.IsNightlyJobEnabled = settings.IsNightlyJobEnabled;
                    }, true);

                    return;
                }

                var hyperVAgent = _agentsProvider.HyperVServerAgents[agentId];
                hyperVAgent.Configuration.HyperVServerProtectionSettings.Change((s) =>
                {
                    s.IsNightlyJobEnabled = settings.IsNightlyJobEnabled;
                }, true);

                return;
            }

            // when settings for entire service were changed

            var newSettings = (HyperVNightlyJobsSettings)settings;
            // The current configuration is cloned so the live instance is not changed before
            // WriteConfiguration stores the new one.
            var newConfiguration = Common.Implementation.Utilities.DataContractCloning.Clone(CurrentConfiguration);

            // The nightly settings are replaced by a new object carrying only the enabled flag
            // from the incoming settings.
            newConfiguration.NightlyJobsSettings = new HyperVNightlyJobsSettings()
            {
                IsNightlyJobEnabled = newSettings.IsNightlyJobEnabled
            };

            WriteConfiguration(newConfiguration);
        }

        /// <summary>
        /// Mirrors the setter's lookup order: an empty id reads the service configuration, then a
        /// cluster id is tried, and any other id is read as a server.
        /// </summary>
        private NightlySettings CleanOrphanedRegistryKeysSettingsGetter(NightlyJobId nightlyJobId, Guid agentId)
        {
            if (agentId == Guid.Empty)
            {
                return ReadConfiguration().NightlyJobsSettings;
            }

            if (_agentsProvider.HyperVClusterAgents.TryGetValue(agentId, out var clusterAgent))
            {
                return clusterAgent.Configuration.HyperVServerProtectionSettings.Get();
            }

            var hyperVAgent = _agentsProvider.HyperVServerAgents[agentId];
            return hyperVAgent.Configuration.HyperVServerProtectionSettings.Get();
        }

        /// <summary>
        /// The job id argument is not used. The result lists every cluster id followed by the ids
        /// of server agents whose IsCluster flag is false.
        /// </summary>
        private IEnumerable<Guid> GetHyperVStandaloneHostsAndClusters(NightlyJobId? nightlyJobId)
        {
            var clusters = _agentsProvider.HyperVClusterAgents.Keys;
            var hosts = _agentsProvider.HyperVServerAgents.Values.Where(agent => !agent.IsCluster).Select(agent => agent.Id);

            return clusters.Concat(hosts);
        }
    }
}
