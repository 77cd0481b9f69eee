/*
 * Tests ExportQueueEntry on its own, with a RecordingEvents generator that keeps the type of each
 * event raised and, for export events, its job id. Most tests pass null for every dependency
 * except the request, the event generator and the name selector, which is enough for construction,
 * Cancel and the Ended event. Only the last test runs inside a started Core so that StartExport
 * creates a real job. The NameSelector stub makes AgentDisplayName predictable as machine-
 * followed by the agent id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Export;
using Replay.Core.Contracts.Export;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Export;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// An entry of the export queue (manage the export queue): queued, cancelled before it started.
    /// </summary>
    public class ExportQueueEntryTests
    {
        [Fact]
        public void NewEntryIsQueuedAndCancellingItBeforeItStartsEndsItOnce()
        {
            var events = new RecordingEvents();
            var agentId = Guid.NewGuid();
            // Exactly one agent id is given, since an entry serves a single machine, as
            // RequestForSeveralMachinesIsRefused shows.
            var request = new ExportJobRequest { AgentIds = new AgentIdsCollection { agentId }, Location = new HyperVVirtualMachineLocation { Description = "hv01" } };

            // Constructing the entry already raises ExportQueuedEvent, before any method is
            // called.
            var entry = new ExportQueueEntry(null, request, null, events, null, new NameSelector());
            var ended = new ManualResetEventSlim();
            // The handler sets a ManualResetEventSlim so the test can wait for Ended with a
            // timeout instead of assuming when it is raised.
            entry.Ended += (sender, args) => ended.Set();

            Assert.Equal(ExportQueueEntryStatus.Created, entry.Status);
            Assert.Equal(agentId, entry.AgentId);
            Assert.Equal("machine-" + agentId, entry.AgentDisplayName);
            Assert.Equal(new[] { typeof(ExportQueuedEvent) }, events.Types);

            entry.Cancel();

            Assert.Equal(ExportQueueEntryStatus.Terminated, entry.Status);
            // Cancel sets Terminated twice; the cancelled event comes once.
            Assert.Equal(new[] { typeof(ExportQueuedEvent), typeof(ExportCanceledEvent) }, events.Types);
            // The ten-second wait keeps a missing Ended event from hanging the test.
            Assert.True(ended.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void HandlerAddedAfterTheEntryEndedIsStillCalled()
        {
            var request = new ExportJobRequest { AgentIds = new AgentIdsCollection { Guid.NewGuid() }, Location = new HyperVVirtualMachineLocation() };
            var entry = new ExportQueueEntry(null, request, null, new RecordingEvents(), null, new NameSelector());
            // The entry ends here, before any handler exists.
            entry.Cancel();

            var ended = new ManualResetEventSlim();
            // A handler subscribed after the end must still be called, which a plain event would
            // miss.
            entry.Ended += (sender, args) => ended.Set();

            Assert.True(ended.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void CancellingAnExportThatHasFinishedLeavesItFinished()
        {
            var events = new RecordingEvents();
            var request = new ExportJobRequest { AgentIds = new AgentIdsCollection { Guid.NewGuid() }, Location = new HyperVVirtualMachineLocation() };
            var entry = new ExportQueueEntry(null, request, null, events, null, new NameSelector());
            // Setting Status to Completed directly stands in for a finished job and is expected to
            // raise ExportFinishedEvent, as the event list below shows.
            entry.Status = ExportQueueEntryStatus.Completed;

            // Cancelling after completion changes neither the status nor the events: no
            // ExportCanceledEvent follows.
            entry.Cancel();

            Assert.Equal(ExportQueueEntryStatus.Completed, entry.Status);
            Assert.Equal(new[] { typeof(ExportQueuedEvent), typeof(ExportFinishedEvent) }, events.Types);
        }

        [Fact]
        public void RequestForSeveralMachinesIsRefused()
        {
            var request = new ExportJobRequest { AgentIds = new AgentIdsCollection { Guid.NewGuid(), Guid.NewGuid() }, Location = new HyperVVirtualMachineLocation() };

            // Two agent ids make the constructor itself throw.
            Assert.Throws<InvalidOperationException>(() => new ExportQueueEntry(null, request, null, new RecordingEvents(), null, new NameSelector()));
        }

        [Fact]
        public void TheStartedExportIsReportedWithTheIdOfItsJob()
        {
            StartedCore.Run(() =>
            {
                var events = new RecordingEvents();
                var request = new ExportJobRequest { AgentIds = new AgentIdsCollection { Guid.NewGuid() }, Location = new HyperVVirtualMachineLocation { Description = "hv01" } };
                // Here the queue and job service are the started Core's own, so StartExport
                // creates a real job.
                var entry = new ExportQueueEntry(Container.Current.Resolve<IExportQueueService>(), request, Container.Current.Resolve<IBackgroundJobService>(), events, null, new NameSelector());

                entry.StartExport();

                // The first two recorded events must both carry the id of the job that StartExport
                // created.
                Assert.Equal(new[] { entry.ExportJob.Id, entry.ExportJob.Id }, events.JobIds.Take(2));
            });
        }

        private sealed class NameSelector : IAgentNameSelector
        {
            public string SelectAgentDisplayName(Guid agentId)
            {
                return "machine-" + agentId;
            }
        }

        /// <summary>
        /// Records events in the order they are generated; both lists grow together only through
        /// the generic overload.
        /// </summary>
        internal sealed class RecordingEvents : IEventGenerator
        {
            public List<Type> Types { get; } = new List<Type>();

            public List<Guid> JobIds { get; } = new List<Guid>();

            public void GenerateEvent<TEvent, TEventDetailsInfo>(TEventDetailsInfo eventDetailsInfo)
                where TEvent : EventBase<TEventDetailsInfo>, new()
                where TEventDetailsInfo : EventDetailsInfo
            {
                Types.Add(typeof(TEvent));
                // Details that are not ExportEventDetailsInfo record Guid.Empty, keeping JobIds
                // aligned with Types for generic events.
                JobIds.Add((eventDetailsInfo as ExportEventDetailsInfo)?.JobId ?? Guid.Empty);
            }

            /// <summary>
            /// This overload adds a type but no job id, so after such a call the two lists no
            /// longer line up by index.
            /// </summary>
            public void GenerateEvent(Type eventType, EventDetailsInfo eventDetailsInfo)
            {
                Types.Add(eventType);
            }
        }
    }
}
