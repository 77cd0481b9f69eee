/*
 * Reports an outgoing replication job's lifecycle. The base component receives a map that swaps
 * the generic started, finished, canceled and failed events for outgoing replication event types.
 * Every event gets one details entry naming the remote slave core, taken from the job's
 * ReplicationJobRequest.
 */
using Replay.Core.Implementation.BackgroundJobs;
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Events.EventDefinitions.Replication;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Replication.Jobs
{
    public class ReplicationJobReportingComponent : BackgroundJobReportingComponent
    {
        private static readonly Dictionary<BackgroundJobEventType, System.Type> OverriddenEventsMap =
            new Dictionary<BackgroundJobEventType, System.Type>
            {
                { BackgroundJobEventType.JobStarted, typeof(OutgoingReplicationStartedEvent) },
                { BackgroundJobEventType.JobFinished, typeof(OutgoingReplicationFinishedEvent) },
                { BackgroundJobEventType.JobCanceled, typeof(OutgoingReplicationCanceledEvent) },
                { BackgroundJobEventType.JobFailed, typeof(OutgoingReplicationFailedEvent) }
            };

        public ReplicationJobReportingComponent(IBackgroundJob owner) :
            base(owner, OverriddenEventsMap)
        {
        }

        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // Throws InvalidCastException if the owner was created with a request that is not a
            // ReplicationJobRequest.
            yield return new OutgoingAgentReplicationEventDetailsInfo(((Core.Contracts.Replication.Jobs.ReplicationJobRequest)Owner.Request).RemoteSlaveCoreId);
        }

    }
}
