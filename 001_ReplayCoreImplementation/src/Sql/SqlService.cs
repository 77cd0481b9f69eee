/*
 * Runs SQL Server attachability checks for recovery points, both on demand and as a registered
 * nightly job, and stores their settings in the service's SqlConfiguration through the base
 * class's ReadConfiguration and WriteConfiguration. ForceAttachability passes a recovery point
 * through a chain of guards; each failed guard throws InvalidOperationException, and all but the
 * legacy guard first raise a skipped event. If every guard passes, it pushes a background job. The
 * nightly path is registered in Initialize as delegates: SelectAgentsForNightlyJob picks the
 * agents and StartAttachabilityCheckAsNightlyJob checks settings and content before pushing one
 * job for them all. When either kind of job finishes, its continuation raises AttachabilityChecked
 * once per agent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Authentication;
using System.Threading;

using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Sql;
using Replay.Common.Implementation.Metadata.Sql;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly;
using Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Sql;
using Replay.Core.Implementation.Configuring;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.Sql
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Sorry")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "No sense to override the base class Ddispose.")]
    public partial class SqlService :
        AgentsConfigurableService<SqlConfiguration, AgentSqlSettings>,
        ISqlService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Target of the nightly job registration done in Initialize.
        /// </summary>
        private readonly INightlyJobsService _nightlyJobsService;
        /// <summary>
        /// Starts both kinds of attachability job and also supplies the per-job-type concurrency
        /// limit read in the nightly path.
        /// </summary>
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly ICompleteRecoveryPointsSelector _recoveryPointsSelector;
        private readonly IEventGenerator _eventGenerator;
        private readonly ISqlInteractionHelperFactory _sqlInteractionHelperFactory;
        private readonly ISqlInstancesInteractor _sqlInstancesInteractor;
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
        private readonly IWhiteLabelingService _whiteLabelingService;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlService"/> class
        /// </summary>
        /// <param name="configurationService">The configuration Service</param>
        public SqlService(
            IConfigurationService configurationService,
            INightlyJobsService nightlyJobsService,
            IBackgroundJobService backgroundJobService,
            IRecoveryPointsProvider recoveryPointsProvider,
            ICompleteRecoveryPointsSelector recoveryPointsSelector,
            ISqlInteractionHelperFactory sqlInteractionHelperFactory,
            ISqlInstancesInteractor sqlInstancesInteractor,
            IEventGenerator eventGenerator,
            IAgentsProvider agentsProvider,
            IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
            IWhiteLabelingService whiteLabelingService)
            : base(agentsProvider, configurationService, "SqlService", true)
        {
            _nightlyJobsService = nightlyJobsService;
            _backgroundJobService = backgroundJobService;
            _recoveryPointsProvider = recoveryPointsProvider;
            _recoveryPointsSelector = recoveryPointsSelector;
            _sqlInteractionHelperFactory = sqlInteractionHelperFactory;
            _eventGenerator = eventGenerator;
            _sqlInstancesInteractor = sqlInstancesInteractor;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
            _whiteLabelingService = whiteLabelingService;
        }

        /// <summary>
        /// Raised by OnAttachabilityChecked once for each agent, carrying a flag that tells a
        /// nightly run from a forced one.
        /// </summary>
        public event EventHandler<NightlyJobAgentEventArgs> AttachabilityChecked;

        /// <summary>
        /// Opens a connection to each listed instance using the core's stored attachability
        /// timeouts and options. It throws AuthenticationException at the first instance whose
        /// login lacks sysadmin rights, and later instances are not tried. An empty credentials
        /// collection returns without connecting.
        /// </summary>
        public void TestSqlConnection(SqlCredentials credentials)
        {
            var attachabilitySettings = ReadConfiguration().CoreSqlSettings.AttachabilitySettings;
            foreach (var sfCredentials in credentials.InstancesCredentials)
            {
                var connectionInfo = ServerConnectionHelper.ToConnectionInfo(sfCredentials);
                // The using block disposes the helper even when the permission check throws.
                using (var sqlInteractionHelper = _sqlInteractionHelperFactory.Create(
                    connectionInfo,
                    attachabilitySettings.ConnectionTimeout,
                    attachabilitySettings.UseCurrentIdentityForWindowsAuthentication,
                    attachabilitySettings.ExecutionTimeout,
                    attachabilitySettings.SqlDatabaseLockTimeout,
                    attachabilitySettings.NonPooledConnection))
                {
                    var sysadminPermissions = sqlInteractionHelper.IsConnectedUnderSysadminPermissions();

                    if (!sysadminPermissions)
                    {
                        throw new AuthenticationException(SqlLocalization.AdministratorPermissionsAreNotAvailable);
                    }
                }
            }
        }

        /// <summary>
        /// Tests one instance from the agent side by sending the core's connection parameters to
        /// the agent client. AgentNotFoundException is thrown when the agent is not among the
        /// protected agents and also when instanceCredentials is null.
        /// </summary>
        public void TestSqlConnection(Guid agentId, InstanceCredentials instanceCredentials)
        {
            if (AgentsProvider.ProtectedAgents.TryGetValue(agentId, out var agent) && instanceCredentials != null)
            {
                // Only the agent's default credentials are carried over, so the SQL credentials
                // sent hold just the single instance under test.
                var metadataCredentials = new MetadataCredentials { DefaultCredentials = agent.Descriptor.MetadataCredentials.DefaultCredentials };
                var sqlCredentials = new SqlCredentials();
                sqlCredentials.InstancesCredentials = new InstancesCredentialsCollection { instanceCredentials };
                metadataCredentials.SqlCredentials = sqlCredentials;

                var attachabilitySettings = ReadConfiguration().CoreSqlSettings.AttachabilitySettings;
                var connectionParameters = new ConnectionParameters
                {
                    ConnectionTimeout = attachabilitySettings.ConnectionTimeout,
                    UseCurrentIdentityForWindowsAuthentication = attachabilitySettings.UseCurrentIdentityForWindowsAuthentication,
                    ExecutionTimeout = attachabilitySettings.ExecutionTimeout,
                    SqlDatabaseLockTimeout = attachabilitySettings.SqlDatabaseLockTimeout,
                    NonPooledConnection = attachabilitySettings.NonPooledConnection,
                    MetadataCredentials = metadataCredentials
                };
                agent.GetAgentClient().TestSqlConnection(instanceCredentials.InstanceName, connectionParameters);
            }
            else
            {
                var message = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.AgentNotFound, agentId.ToString());
                throw new AgentNotFoundException(message);
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Need to check databases. Sorry")]
        public virtual Guid ForceAttachability(string recoveryPointId)
        {
            var recoveryPoint = _recoveryPointsProvider.GetRecoveryPoint(recoveryPointId, true);

            if (recoveryPoint.GetInfo().IsLegacy)
            {
                // The legacy case is only logged; unlike the later guards, it raises no skipped
                // event.
                var message = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.UnableToDoTheAttachabilityCheckForTheLegacyRecoveryPoint);

                _logger.Error(message);

                throw new InvalidOperationException(message);
            }

            // Because this check runs before the settings check, a system-only point reports that
            // reason even when attachability is not configured.
            if (HasOnlySystemSql(recoveryPoint))
            {
                GenerateAttachabilitySkippedForRecoveryPointEvent(recoveryPoint, SqlLocalization.RecoveryPointInstancesContainSystemDatabasesOnly);

                throw new InvalidOperationException(SqlLocalization.RecoveryPointInstancesContainSystemDatabasesOnly);
            }

            var attachabilitySettings = GetAttachabilitySettings();
            // Checking can go ahead if either core-side instances are configured or agent-side
            // checking is enabled.
            if (!attachabilitySettings.IsConfigured() && !attachabilitySettings.IsAgentSideAttachabilityEnabled)
            {
                GenerateAttachabilitySkippedForRecoveryPointEvent(recoveryPoint, SqlLocalization.ThereAreNoSQLServerInstancesConfiguredForAttachabilityCheckOnCore);

                throw new InvalidOperationException(SqlLocalization.AttachabilitySettingsAreNotConfigured);
            }

            if (!recoveryPoint.IsComplete)
            {
                GenerateAttachabilitySkippedForRecoveryPointEvent(recoveryPoint, SqlLocalization.RecoveryPointIsIncomplete);

                throw new InvalidOperationException(SqlLocalization.RecoveryPointIsIncomplete);
            }

            // The indexer requires the point's agent to be present in AllAgents.
            var agent = AgentsProvider.AllAgents[recoveryPoint.AgentId];
            var isUpDownGradeVmDrAgent = agent.MachineFlags.HasFlag(MachineFlags.VmDr) || agent.MachineFlags.HasFlag(MachineFlags.UpDownGrade);

            // Agent-side checking is refused for these machine types. The message names the agent
            // and the white-labeled core product name.
            if (attachabilitySettings.IsAgentSideAttachabilityEnabled && isUpDownGradeVmDrAgent)
            {
                var message = SafeFormatter.Format(
                    SqlLocalization.Culture,
                    SqlLocalization.WrongSQLAttachabilitySettingsOnlyCoreSideSupported,
                    agent.DisplayName,
                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName);

                GenerateAttachabilitySkippedForRecoveryPointEvent(recoveryPoint, message);

                throw new InvalidOperationException(message);
            }

            _logger.Debug("Forcing attachability check for recovery point {0}", recoveryPoint.DisplayName);
            // The job targets only the point's own agent and carries the attachability settings
            // read fresh from configuration.
            var request = new RecoveryPointAttachabilityJobRequest
            {
                AgentIds = new Core.Contracts.Agents.AgentIdsCollection { recoveryPoint.AgentId },
                RecoveryPointId = recoveryPointId,
                AttachabilitySettings = ReadConfiguration().CoreSqlSettings.AttachabilitySettings
            };
            var job = _backgroundJobService.PushJobToStart(request);
            // The continuation resolves each id through the ProtectedAgents indexer, so the agent
            // must still be protected when the job finishes; isNightlyJob is false.
            job.ContinueWith(() => OnAttachabilityChecked(request.AgentIds.Select(id => AgentsProvider.ProtectedAgents[id]), false));

            return job.Id;
        }

        public void ForceNightlyAttachability()
        {
            // Runs the nightly path immediately with a new transaction id and no cancellation, and
            // discards the returned job ids.
            StartAttachabilityCheckAsNightlyJob(CancellationToken.None, Guid.NewGuid(), SelectAgentsForNightlyJob());
        }

        /// <summary>
        /// Mutates and stores the caller's settings object. A zero connection or execution timeout
        /// keeps the stored value: for example, a zero ConnectionTimeout with 30 seconds stored is
        /// saved as 30 seconds. UseCurrentIdentityForWindowsAuthentication is always overwritten
        /// with the stored value, so this method never changes it.
        /// </summary>
        public virtual void SetAttachabilitySettings(AttachabilitySettings settings)
        {
            var sqlConfiguration = ReadConfiguration();

            if (settings.ConnectionTimeout == TimeSpan.Zero)
            {
                settings.ConnectionTimeout = sqlConfiguration.CoreSqlSettings.AttachabilitySettings.ConnectionTimeout;
            }

            if (settings.ExecutionTimeout == TimeSpan.Zero)
            {
                settings.ExecutionTimeout = sqlConfiguration.CoreSqlSettings.AttachabilitySettings.ExecutionTimeout;
            }

            settings.UseCurrentIdentityForWindowsAuthentication = sqlConfiguration.CoreSqlSettings.AttachabilitySettings.UseCurrentIdentityForWindowsAuthentication;

            sqlConfiguration.CoreSqlSettings.AttachabilitySettings = settings;

            // The whole SqlConfiguration is written back, not just the attachability part.
            WriteConfiguration(sqlConfiguration);
        }

        /// <summary>
        /// Each call reads the configuration again, so the result reflects the last
        /// WriteConfiguration.
        /// </summary>
        public AttachabilitySettings GetAttachabilitySettings()
        {
            var sqlConfiguration = ReadConfiguration();

            return sqlConfiguration.CoreSqlSettings.AttachabilitySettings;
        }

        /// <summary>
        /// Groups the supported local instances by version and appends their names to the list for
        /// that version. Instances of any version other than the seven handled cases are left out
        /// of the result.
        /// </summary>
        public CoreSqlInstances GetCoreSqlInstances()
        {
            var instancesSummary = _sqlInstancesInteractor.GetSupportedInstancesSummaryInfo();

            var result = new CoreSqlInstances();

            foreach (var groupedByVersion in instancesSummary.GroupBy(x => x.Version))
            {
                switch (groupedByVersion.Key)
                {
                    case SqlServerVersion.MSSql2005:
                        AddSqlInstancesGroup(groupedByVersion, result.MSSql2005Instances);
                        break;
                    case SqlServerVersion.MSSql2008:
                        AddSqlInstancesGroup(groupedByVersion, result.MSSql2008Instances);
                        break;
                    case SqlServerVersion.MSSql2008R2:
                        AddSqlInstancesGroup(groupedByVersion, result.MSSql2008R2Instances);
                        break;
                    case SqlServerVersion.MSSql2012:
                        AddSqlInstancesGroup(groupedByVersion, result.MSSql2012Instances);
                        break;
                    case SqlServerVersion.MSSql2014:
                        AddSqlInstancesGroup(groupedByVersion, result.MSSql2014Instances);
                        break;
                    case SqlServerVersion.MSSql2016:
                        AddSqlInstancesGroup(groupedByVersion, result.MSSql2016Instances);
                        break;
                    case SqlServerVersion.MSSql2017:
                        AddSqlInstancesGroup(groupedByVersion, result.MSSql2017Instances);
                        break;
                    default:
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// The base initialization runs before the nightly job descriptor is registered with the
        /// getter, setter, selector and start delegates defined below.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            _nightlyJobsService.RegisterNightlyJob(
                new NightlyJobDescriptor(
                    StartAttachabilityCheckAsNightlyJob,
                    SelectAgentsForNightlyJob,
                    AttachabilityNightlyJobSettingsGetter,
                    AttachabilityNightlyJobSettingsSetter,
                    NightlyJobPriority.Normal,
                    new[] { NightlyJobId.AttachabilityCheck },
                    true,
                    false,
                    true));
        }

        /// <summary>
        /// Tells the base class to use the agents' SQL settings configurator.
        /// </summary>
        protected override IConfigurator<AgentSqlSettings> SelectConfigurator(IAgentConfigurationController agentConfigurationController)
        {
            return agentConfigurationController.SqlSettings;
        }

        /// <summary>
        /// Guid.Empty means the core-wide settings, which are replaced through
        /// SetAttachabilitySettings. Any other id toggles only that agent's
        /// EnableNightlyAttachabilityCheck. In the core-wide case the settings must be an
        /// AttachabilitySettings instance, or the cast throws InvalidCastException.
        /// </summary>
        protected void AttachabilityNightlyJobSettingsSetter(NightlyJobId nightlyJobId, Guid agentId, NightlySettings settings)
        {
            if (agentId != Guid.Empty)
            {
                AgentsProvider.AllKnownAgents[agentId].Configuration.SqlSettings.Change(s => s.EnableNightlyAttachabilityCheck = settings.IsNightlyJobEnabled, true);
            }
            else
            {
                SetAttachabilitySettings((AttachabilitySettings)settings);
            }
        }

        /// <summary>
        /// Mirrors the setter: an agent id yields a settings object carrying only that agent's
        /// enabled flag, and Guid.Empty yields the stored core-wide settings.
        /// </summary>
        protected NightlySettings AttachabilityNightlyJobSettingsGetter(NightlyJobId nightlyJobId, Guid agentId)
        {
            if (agentId != Guid.Empty)
            {
                return new AgentAttachabilitySettings { IsNightlyJobEnabled = AgentsProvider.AllKnownAgents[agentId].Configuration.SqlSettings.Get().EnableNightlyAttachabilityCheck };
            }

            return GetAttachabilitySettings();
        }

        /// <summary>
        /// Returns true only when every volume image that has SQL Server components contains solely
        /// system-only instances and at least one such image exists. An instance counts as
        /// system-only if it has only system databases or if each of its non-system databases is a
        /// secondary-role, report service or PolyBase database. Images without SQL components count
        /// as passing but do not set the flag, so a point with no SQL at all returns false.
        /// </summary>
        private bool HasOnlySystemSql(IRecoveryPoint recoveryPoint)
        {
            var hasAtLeastOneSystemOnlySqlInstance = false;

            return recoveryPoint.VolumeImages.All(vi =>
            {
                if (vi.Header.VolumeImageComponents?.SqlServerComponents != null)
                {
                    // An image whose SQL component has an empty instance list passes this All and
                    // sets the flag.
                    var hasSystemOnlySql = vi.Header.VolumeImageComponents.SqlServerComponents.Instances.All(i => i.HasSystemDatabasesOnly
                        || i.NonSystemDatabases().All(d => d.IsSecondaryRoleDatabase() || d.IsReportServiceDatabase() || d.IsPolyBaseDatabase(i)));
                    // The captured flag records whether any image with SQL content was seen. It is
                    // read only after All has finished, and All stops at the first false.
                    hasAtLeastOneSystemOnlySqlInstance |= hasSystemOnlySql;

                    return hasSystemOnlySql;
                }

                return true;
            }) && hasAtLeastOneSystemOnlySqlInstance;
        }

        /// <summary>
        /// Builds the skipped-event details from the point's display name, its agent id and the
        /// reason text.
        /// </summary>
        private void GenerateAttachabilitySkippedForRecoveryPointEvent(IRecoveryPoint recoveryPoint, string reason)
        {
            var recoveryPointAttachabilitySkippedEventDetails = new RecoveryPointAttachabilitySkippedEventDetailsInfo(
                    recoveryPoint.DisplayName,
                    recoveryPoint.AgentId,
                    reason);

            _eventGenerator.GenerateEvent<RecoveryPointAttachabilitySkippedEvent, RecoveryPointAttachabilitySkippedEventDetailsInfo>(
                recoveryPointAttachabilitySkippedEventDetails);
        }

        /// <summary>
        /// Picks non-component agents whose repository is maintained, among those the selector
        /// finds suitable for attachability. The list is materialized, so later enumerations do not
        /// query again. The default parameter lets ForceNightlyAttachability call it without
        /// arguments.
        /// </summary>
        private IEnumerable<Guid> SelectAgentsForNightlyJob(NightlyJobId? nightlyJobId = null)
        {
            var agentIds = _recoveryPointsSelector
                .GetAgentsSuitableForAttachability(agent => agent.AgentType != AgentType.Component && _repositoriesMaintenanceManager.IsAgentRepositoryMaintained(agent.Id))
                .Select(x => x.Id)
                .ToList();

            return agentIds;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Needs refactoring")]
        private IEnumerable<Guid> StartAttachabilityCheckAsNightlyJob(CancellationToken cancellationToken, Guid nightlyJobTransactionId, IEnumerable<Guid> agentIds)
        {
            var result = new List<Guid>();

            if (agentIds.Any())
            {
                var sqlAttachabilitySettings = GetAttachabilitySettings();

                // The run is skipped when neither core-side instances are configured nor
                // agent-side checking is enabled.
                if (!GetAttachabilitySettings().IsConfigured() && !sqlAttachabilitySettings.IsAgentSideAttachabilityEnabled)
                {
                    var attachabilityDetails = new NightlyAttachabilityJobWasNotRunEventDetailsInfo(SqlLocalization.ThereAreNoSQLServerInstancesConfiguredForAttachabilityCheckOnCore)
                    { AgentIds = new AgentIdsCollection(agentIds) };

                    _eventGenerator.GenerateEvent<NightlyAttachabilitySkippedEvent, NightlyAttachabilityJobWasNotRunEventDetailsInfo>(
                    attachabilityDetails);

                    return result;
                }
                // This query is lazy, and All below queries the selector for each agent when it
                // enumerates it.
                var recoveryPoints = agentIds.SelectMany(agentId => _recoveryPointsSelector.GetCompleteRecoveryPointsByProtectionGroups(agentId).Values);

                // If no agent has a complete recovery point, All over the empty sequence is true
                // and this skip path is taken with the system-only reason.
                if (recoveryPoints.All(HasOnlySystemSql))
                {
                    var attachabilityDetails = new NightlyAttachabilityJobWasNotRunEventDetailsInfo(SqlLocalization.AgentProtectionGroupsContainSystemDatabasesOnly)
                    { AgentIds = new AgentIdsCollection(agentIds) };

                    _eventGenerator.GenerateEvent<NightlyAttachabilitySkippedEvent, NightlyAttachabilityJobWasNotRunEventDetailsInfo>(
                    attachabilityDetails);

                    return result;
                }

                var request = new NightlyAttachabilityJobRequest
                {
                    NightlyJobTransactionId = nightlyJobTransactionId,
                    AgentIds = new AgentIdsCollection(agentIds.ToList())
                };

                // The concurrency limit comes from the background job settings entry for this job
                // type. Without such an entry, the request's default is left unchanged.
                var jobSettings = _backgroundJobService.ReadConfiguration().BackgroundJobSettings.FirstOrDefault(x => x.JobType == BackgroundJobType.NightlyAttachabilityJob);

                if (jobSettings != null)
                {
                    request.SimultaneousJobsCount = (int)jobSettings.MaxConcurrentJobs;
                }

                var job = _backgroundJobService.PushJobToStart(request);
                // The continuation is attached only once the job raises Running. On completion it
                // notifies every protected agent, not only those in the request, with isNightlyJob
                // true.
                job.Running += (_, __) => job.ContinueWith(() => OnAttachabilityChecked(AgentsProvider.ProtectedAgents.Values, true));

                result.Add(job.Id);
            }
            else
            {
                _logger.Debug("No agents available for nightly attachability check");
            }

            return result;
        }

        /// <summary>
        /// Raises AttachabilityChecked synchronously, once per agent in the given order.
        /// </summary>
        private void OnAttachabilityChecked(IEnumerable<IProtectedAgent> protectedAgents, bool isNightlyJob)
        {
            protectedAgents.ForEach(agent => AttachabilityChecked.Invoke(this, new NightlyJobAgentEventArgs(agent, isNightlyJob)));
        }

        /// <summary>
        /// Appends each instance name to the target collection; duplicate names are kept.
        /// </summary>
        private static void AddSqlInstancesGroup(IEnumerable<InstanceSummary> sqlInstancesGroup, ICollection<string> instances)
        {
            foreach (var instance in sqlInstancesGroup)
            {
                instances.Add(instance.Name);
            }
        }
    }
}
