/*
 * Tests that the scheduling service for saving Core state registers its schedule once per start
 * and keeps it across restarts. Start builds the service on a real configuration store in a
 * temporary folder, plus a fake scheduler, command factory and persist service. It runs Initialize
 * and records every schedule handed to the scheduler in _scheduled. Calling Start twice on the
 * same folder acts as a restart that reads what the first start stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Implementation.PersistCoreState.Scheduling;
using Replay.Core.Implementation.Scheduling;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// The schedule of saving the Core state: a fresh Core gets one scheduled entry, kept (not doubled) on the next start.
    /// </summary>
    public class ScheduledPersistCoreStateServiceTests : IDisposable
    {
        /// <summary>
        /// A unique folder for each test instance, so runs don't share stored configuration;
        /// Dispose removes it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p1-persist-schedule-" + Guid.NewGuid().ToString("N"));
        private readonly List<object> _scheduled = new List<object>();

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private ScheduledPersistCoreStateService Start()
        {
            // Each scheduled entry is recorded and gets a disposable handle back, as
            // ExecuteBySchedule's callers expect one.
            var scheduler = new Fake<ICommandsScheduler>().On("ExecuteBySchedule", args => { _scheduled.Add(args[0]); return new Fake<IDisposable>().Object; });
            var commands = new Fake<ICommandFactory>().On("Create", args => new Fake<ICommand>().Object);
            // Only ReadConfiguration is given a result; the test needs no particular persist
            // settings.
            var persist = new Fake<IPersistCoreStateService>().Returns("ReadConfiguration", new PersistCoreStateServiceConfiguration());
            var service = new ScheduledPersistCoreStateService(scheduler.Object, new ConfigurationService(_folder), commands.Object, persist.Object);
            service.Initialize();
            return service;
        }

        [Fact]
        public void AFreshCoreGetsOneScheduledEntryKeptOnTheNextStart()
        {
            Start();
            Assert.Single(_scheduled);

            // Clears the record so the second start isn't counted on top of the first; a doubled
            // schedule would show up as two entries.
            _scheduled.Clear();
            Start();
            Assert.Single(_scheduled);
        }
    }
}
