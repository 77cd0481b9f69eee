/*
 * Manages scheduled archive jobs, both backup and restore configurations, on top of the generic
 * SchedulingService base, which is given the ScheduledArchiveConfiguration name. A configuration
 * is checked against its backup location and against other schedules at that location. Accepted
 * configurations become commands through the injected ICommandFactory. The Notify overrides raise
 * a matching event that names the job type. Initialize subscribes to agent deletion, so the
 * injected properties must be set before it runs. After that, a deleted agent is removed from each
 * backup schedule that lists it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.ScheduledArchives;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Scheduling;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Backup
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
        Justification = "Disposed correctly in base class")]
    public class ScheduledBackupService : SchedulingService<ScheduledArchiveConfiguration>, IScheduledBackupService
    {
        public const string ScheduledArchiveConfigurationName = "ScheduledArchiveConfiguration";
        private readonly IBackupHelper _backupHelper;
        private readonly ICommandFactory _commandFactory;

        public ScheduledBackupService(IConfigurationService configurationService, IBackupHelper backupHelper,
            ICommandsScheduler commandsScheduler, ICommandFactory commandFactory )
            : base(commandsScheduler, configurationService, ScheduledArchiveConfigurationName)
        {
            _backupHelper = backupHelper;
            _commandFactory = commandFactory;
        }

        [ExternalDependency]
        public IAgentsServiceEventsProvider AgentsServiceEventsProvider { get; set; }

        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        #region IScheduledArchivesService Members

        /// <summary>
        /// Builds a new settings object on each read, holding a new list made by ToList; the
        /// configuration objects in it are the same ones GetAllEntryConfigurations returned.
        /// </summary>
        public ScheduledArchivesSettings ScheduledBackups
        {
            get
            {
                var configurations = GetAllEntryConfigurations();
                var result = new ScheduledArchivesSettings
                {
                    ScheduledArchives =
                        new ScheduledArchiveConfigurationCollection(configurations.ToList())
                };

                return result;
            }
        }

        /// <summary>
        /// The id must name a backup job, since a restore schedule fails this cast with
        /// InvalidCastException. The timestamp is set on the fetched configuration and then written
        /// back through AddOrUpdateEntry.
        /// </summary>
        public void SetLastArchivedRecoveryPointTimestamp(Guid scheduleId, DateTime lastArchivedRecoveryPointTimestamp)
        {
            var configuration = (ScheduledBackupJobConfiguration) GetEntryConfiguration(scheduleId);

            configuration.LastArchivedRecoveryPointTimestamp = lastArchivedRecoveryPointTimestamp;

            AddOrUpdateEntry(configuration);
        }
        
        /// <summary>
        /// base.Initialize runs first. AgentsServiceEventsProvider must already be set, or the
        /// subscription throws NullReferenceException.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            AgentsServiceEventsProvider.AgentDeleted += OnDeleteAgentEventHandler;
        }

        public void ForceScheduledBackup(GuidCollection schedules)
        {
            // Each id is handed to ForceEntry in turn, and the pause, resume and delete methods
            // below follow the same pattern.
            schedules.ForEach(ForceEntry);
        }

        public void PauseScheduledBackup(GuidCollection schedules)
        {
            schedules.ForEach(PauseEntry);
        }

        public void ResumeScheduledBackup(GuidCollection schedules)
        {
            schedules.ForEach(ResumeEntry);
        }

        public void DeleteScheduledBackup(GuidCollection schedules)
        {
            schedules.ForEach(DeleteEntry);
        }
        #endregion
        #region OverridedSchedulingService Members

        protected override void CheckEntryConfiguration(ScheduledArchiveConfiguration configuration)
        {
            var allScheduledArchivesConfigurations = GetAllEntryConfigurations();

            // The location is verified before the conflict search, so a bad location fails here
            // even when no other schedule shares it.
            _backupHelper.VerifyBackupLocation(configuration.Location, true);

            // Looks for an agent that another schedule already covers at the same location; the Id
            // test stops an edited schedule from clashing with its own saved copy. Example:
            // schedule A at a location lists agents 1 and 2, a new schedule B at that location
            // lists 2 and 3, so agent 2 is found and B is rejected.
            var alreadyBackedUpAgentId =
                allScheduledArchivesConfigurations.Where(
                    x => x.Location == configuration.Location && x.Id != configuration.Id).SelectMany(x => x.AgentIds)
                .FirstOrDefault(configuration.AgentIds.Contains);
            // FirstOrDefault yields default(Guid) when no agent is shared, and that value lets the
            // configuration through.
            if (alreadyBackedUpAgentId != default(Guid))
            {
                // The clashing agent's display name is looked up in AllKnownAgents and formatted
                // into the message with the localization culture.
                var message = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.ScheduledArchiveAlreadyExists, 
                    AgentsProvider.AllKnownAgents[alreadyBackedUpAgentId].DisplayName);

                throw new InvalidBackupTargetException(message);
            }
        }

        protected override ICommand CreateCommand(ScheduledArchiveConfiguration configuration)
        {
            return _commandFactory.Create( configuration );
        }


        #endregion
        #region Notifications

        protected override void NotifyEntryChanged(ScheduledArchiveConfiguration configuration)
        {
            Generate<ScheduledArchivesChangedEvent>(configuration.Id, ResolveBackgroundJobTypeName(configuration));
        }

        protected override void NotifyEntryAdded(ScheduledArchiveConfiguration newValue)
        {
            Generate<ScheduledArchivesAddedEvent>(newValue.Id, ResolveBackgroundJobTypeName(newValue));
        }

        protected override void NotifyEntryPaused(ScheduledArchiveConfiguration configuration)
        {
            Generate<ScheduledArchivesPausedEvent>(configuration.Id, ResolveBackgroundJobTypeName(configuration));
        }

        protected override void NotifyEntryResumed(ScheduledArchiveConfiguration configuration)
        {
            Generate<ScheduledArchivesResumedEvent>(configuration.Id, ResolveBackgroundJobTypeName(configuration));
        }

        protected override void NotifyEntryForced(ScheduledArchiveConfiguration configuration)
        {
            Generate<ScheduledArchivesForcedEvent>(configuration.Id, ResolveBackgroundJobTypeName(configuration));
        }

        protected override void NotifyEntryDeleted(ScheduledArchiveConfiguration oldValue)
        {
            Generate<ScheduledArchivesDeletedEvent>(oldValue.Id, ResolveBackgroundJobTypeName(oldValue));
        }

        /// <summary>
        /// Every event carries the job name and a single-element array holding the schedule id.
        /// </summary>
        private void Generate<TEvent>(Guid entryId, string jobName) where TEvent : EventBase<ScheduledArchiveEventDetailsInfo>, new()
        {
            EventGenerator.GenerateEvent<TEvent, ScheduledArchiveEventDetailsInfo>(
                new ScheduledArchiveEventDetailsInfo(jobName, new [] { entryId}));
        }

        /// <summary>
        /// Backup configurations map to BackupF2F, restore configurations to RestoreFromBackup and
        /// anything else to Unknown. The localized name becomes the job name carried by each event.
        /// </summary>
        private static string ResolveBackgroundJobTypeName(ScheduledArchiveConfiguration configuration)
        {
            var jobType = configuration is ScheduledBackupJobConfiguration ? BackgroundJobType.BackupF2F :
                configuration is ScheduledRestoreJobConfiguration ? BackgroundJobType.RestoreFromBackup : BackgroundJobType.Unknown;

            return jobType.ToLocalizedString();
        }

        #endregion
        /// <summary>
        /// Only backup job configurations are searched, so restore schedules keep a deleted agent's
        /// id. Example: a schedule for agents A and B loses A and is saved with B alone; when B is
        /// deleted later, its list is empty and the whole schedule is deleted.
        /// </summary>
        private void OnDeleteAgentEventHandler(Object sender, AgentEventArgs agentEventArgs)
        {
            var entryConfigurations = GetAllEntryConfigurations().OfType<ScheduledBackupJobConfiguration>().Where(x => x.AgentIds.Contains(agentEventArgs.Agent.Id));

            foreach (var entryConfiguration in entryConfigurations)
            {
                entryConfiguration.AgentIds.Remove(agentEventArgs.Agent.Id);
                if (entryConfiguration.AgentIds.Any())
                {
                    AddOrUpdateEntry(entryConfiguration);
                }
                else
                {
                    DeleteEntry(entryConfiguration.Id);
                }
            }
        }
    }
}
