/*
 * Enforces version limitations on SQL attachability checks on top of the base SqlService. Forced
 * checks, and attempts to turn on the scheduled nightly check, are rejected with
 * ApplianceRestrictionException when limitations are enabled and the matching permission is off.
 * The error text depends on whether the other kind of check is also forbidden. When the limitation
 * manager reports a change, the handler turns off nightly attachability jobs in each known agent's
 * settings and in the general settings if scheduled checks are no longer permitted. It then raises
 * one event if anything was switched off.
 */
using System;
using System.Linq;

using Replay.Common.Contracts.Sql;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Sql;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;

namespace Replay.Core.Implementation.Sql
{
    [RestoreAfter(typeof(ILicenseService))]
    [BackupConfigurationName(typeof(SqlService))]
    public class LimitedSqlService : SqlService
    {
        private readonly IVersionLimitationManager _versionLimitationManager;
        /// <summary>
        /// Kept separately from the base class so the change handler can walk every known agent.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider;
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public LimitedSqlService(
            IConfigurationService configurationService,
            INightlyJobsService nightlyJobsService,
            IBackgroundJobService backgroundJobService,
            IRecoveryPointsProvider recoveryPointsProvider,
            ICompleteRecoveryPointsSelector recoveryPointsSelector,
            ISqlInteractionHelperFactory sqlInteractionHelperFactory,
            ISqlInstancesInteractor sqlInstancesInteractor,
            IEventGenerator eventGenerator,
            IAgentsProvider agentsProvider,
            IVersionLimitationManager versionLimitationManager,
            IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
            IWhiteLabelingService whiteLabelingService)
            : base(
                configurationService,
                nightlyJobsService,
                backgroundJobService,
                recoveryPointsProvider,
                recoveryPointsSelector,
                sqlInteractionHelperFactory,
                sqlInstancesInteractor,
                eventGenerator,
                agentsProvider,
                repositoriesMaintenanceManager,
                whiteLabelingService)
        {
            _versionLimitationManager = versionLimitationManager;
            // Subscribing here means a later change of limitations is applied to job settings that
            // were already saved while the service runs.
            _versionLimitationManager.VersionLimitationsChanged += OnVersionLimitationsChanged;
            _agentsProvider = agentsProvider;
        }

        /// <summary>
        /// A forced check goes straight to the base class when limitations are disabled or forcing
        /// is permitted.
        /// </summary>
        public override Guid ForceAttachability(string recoveryPointId)
        {
            AttachabilityLimitations limitations = _versionLimitationManager.VersionLimitation.AttachabilityLimitations;
            if (limitations.IsEnabled() && !limitations.IsForceAttachabilityPermitted)
            {
                // With both kinds of check forbidden, the general attachability error is thrown.
                // With only forcing forbidden, the force-specific error is used instead.
                if (!limitations.IsScheduledAttachabilityPermitted)
                    throw new ApplianceRestrictionException(
                        SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.ApplianceAttachabilityLimitationError, _versionLimitationManager.VersionLimitation.ProductAlias));
                throw new ApplianceRestrictionException(
                    SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.ApplianceForceAttachabilityLimitationError, _versionLimitationManager.VersionLimitation.ProductAlias));
            }
            return base.ForceAttachability(recoveryPointId);
        }

        /// <summary>
        /// Only enabling the nightly job is checked. Settings with the nightly job off pass through
        /// even when scheduled checks are forbidden.
        /// </summary>
        public override void SetAttachabilitySettings(AttachabilitySettings settings)
        {
            AttachabilityLimitations limitations = _versionLimitationManager.VersionLimitation.AttachabilityLimitations;
            if (settings.IsNightlyJobEnabled && limitations.IsEnabled() && !limitations.IsScheduledAttachabilityPermitted)
            {
                // This mirrors ForceAttachability: if forcing is also forbidden, the general error
                // wins over the scheduled-specific one.
                if (!limitations.IsForceAttachabilityPermitted)
                    throw new ApplianceRestrictionException(
                        SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.ApplianceAttachabilityLimitationError, _versionLimitationManager.VersionLimitation.ProductAlias));
                throw new ApplianceRestrictionException(
                    SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.ApplianceScheduledAttachabilityLimitationError, _versionLimitationManager.VersionLimitation.ProductAlias));
            }
            base.SetAttachabilitySettings(settings);
        }

        /// <summary>
        /// Reads permissions from the event argument, while log messages take ProductAlias from the
        /// manager's current VersionLimitation.
        /// </summary>
        private void OnVersionLimitationsChanged(object sender, VersionLimitations versionLimitations)
        {
            // When limitations are disabled nothing happens, so jobs turned off by an earlier
            // change stay off.
            if (versionLimitations.AttachabilityLimitations.IsEnabled())
            {
                // Stopping scheduled attachability check jobs if limitations are enabled
                var jobStopped = false;
                foreach (var agentId in _agentsProvider.AllKnownAgents.Select(a => a.Key))
                {
                    // Getting and updating job settings because they exist individually for each protected agent
                    if (AttachabilityNightlyJobSettingsGetter(NightlyJobId.AttachabilityTest, agentId) is AgentAttachabilitySettings settings && settings.IsNightlyJobEnabled)
                    {
                        if (!versionLimitations.AttachabilityLimitations.IsScheduledAttachabilityPermitted)
                        {
                            // Only IsNightlyJobEnabled is cleared; the rest of the agent's saved
                            // settings is written back unchanged.
                            settings.IsNightlyJobEnabled = false;
                            AttachabilityNightlyJobSettingsSetter(NightlyJobId.AttachabilityTest, agentId, settings);
                            _logger.Debug("SQL nightly attachability check jobs were canceled for agent {0} due to license restrictions applied to this {1}.", agentId, _versionLimitationManager.VersionLimitation.ProductAlias);
                            jobStopped = true;
                        }
                    }
                }

                // Getting and updating general attachability settings
                var generalSettings = GetAttachabilitySettings();

                // Each agent's settings and the general settings are handled independently. For
                // example, two agents with jobs on plus general settings on give three writes but
                // still a single event.
                if (generalSettings.IsNightlyJobEnabled && !versionLimitations.AttachabilityLimitations.IsScheduledAttachabilityPermitted)
                {
                    generalSettings.IsNightlyJobEnabled = false;
                    // Calls the base implementation directly, so the limitation check in this
                    // class's override is not run again for this internal update.
                    base.SetAttachabilitySettings(generalSettings);
                    _logger.Debug("SQL nightly attachability check jobs were paused due to license restrictions applied to this {0}.", _versionLimitationManager.VersionLimitation.ProductAlias);
                    // Shared with the per-agent loop, so the event fires once per change rather
                    // than once per disabled job.
                    jobStopped = true;
                }

                // Generating event only if any job was canceled or paused
                if (jobStopped)
                    _versionLimitationManager.EventGenerator.GenerateEvent<NightlyAttachabilityConfigurationLimitedEvent, NightlyAttachabilityJobEventDetailsInfo>(new NightlyAttachabilityJobEventDetailsInfo());
            }
        }
    }
}
