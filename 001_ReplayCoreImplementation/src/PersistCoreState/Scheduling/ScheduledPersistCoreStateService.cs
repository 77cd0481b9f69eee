/*
 * Adapts the generic scheduling service to persist-core-state scheduling, reading its schedule
 * entries from the configuration name given by the constant. CreateCommand turns a given schedule
 * entry into a command through the factory, pairing it with the persist core state service's
 * configuration. Initialize ensures at least one schedule entry exists by adding a default one
 * when none are stored.
 */
namespace Replay.Core.Implementation.PersistCoreState.Scheduling
{
    using System.Collections.Generic;
    using System.Linq;
    using Contracts.PersistCoreState;
    using ServiceHost.Contracts.Configuration;
    using Replay.Core.Implementation.Scheduling;

    public class ScheduledPersistCoreStateService : SchedulingService<ScheduledPersistCoreStateConfiguration> , IScheduledPersistCoreStateService
    {
        public const string ScheduledPersistCoreStateConfigurationName = "PersistCoreStateServiceConfiguration\\ScheduleConfiguration";

        private readonly ICommandFactory _commandFactory;
        private readonly IPersistCoreStateService _persistCoreStateService;

        public ScheduledPersistCoreStateService(ICommandsScheduler commandsScheduler,
                                                IConfigurationService configurationService,
                                                ICommandFactory commandFactory,
                                                IPersistCoreStateService persistCoreStateService)
            : base(commandsScheduler, configurationService, ScheduledPersistCoreStateConfigurationName)
        {
            _commandFactory = commandFactory;
            _persistCoreStateService = persistCoreStateService;
        }

        public override void Initialize()
        {
            // Base initialization runs before the entries are read and possibly added.
            base.Initialize();
            IEnumerable<ScheduledPersistCoreStateConfiguration> scheduleEntryConfigurations = GetAllEntryConfigurations();

            // With no stored entries, a default-constructed entry is added so a fresh setup still
            // has a schedule; existing entries are left untouched.
            if (!scheduleEntryConfigurations.Any())
            {
                AddOrUpdateEntry(new ScheduledPersistCoreStateConfiguration());
            }
        }

        protected override ICommand CreateCommand(ScheduledPersistCoreStateConfiguration configuration)
        {
            // ReadConfiguration is called each time a command is created, so the retention
            // interval is taken at that moment rather than once at startup.
            return _commandFactory.Create(_persistCoreStateService.ReadConfiguration(), configuration);
        }
    }
}
