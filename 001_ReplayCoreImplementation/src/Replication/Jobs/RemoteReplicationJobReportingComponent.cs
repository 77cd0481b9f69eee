/*
 * Reports a remote replication job's lifecycle as incoming replication events. The generic start,
 * finish, cancel and fail events are mapped to their incoming counterparts and handed to the base
 * component. Each event's details carry the remote master core id, read from the job's request.
 */
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Replication.Jobs
{
    public class RemoteReplicationJobReportingComponent : BackgroundJobReportingComponent
    {
        private static readonly Dictionary<BackgroundJobEventType, System.Type> OverriddenEventsMap =
            new Dictionary<BackgroundJobEventType, System.Type>
            {
                { BackgroundJobEventType.JobStarted, typeof(IncomingReplicationStartedEvent) },
                { BackgroundJobEventType.JobFinished, typeof(IncomingReplicationFinishedEvent) },
                { BackgroundJobEventType.JobCanceled, typeof(IncomingReplicationCanceledEvent) },
                { BackgroundJobEventType.JobFailed, typeof(IncomingReplicationFailedEvent) }
            };

        public RemoteReplicationJobReportingComponent(IBackgroundJob owner) : 
            base(owner, OverriddenEventsMap) { }

        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // The cast requires the owner's request to be a RemoteReplicationJobRequest; any other
            // request type throws InvalidCastException here.
            yield return new IncomingAgentReplicationEventDetailsInfo(((Core.Contracts.Replication.Jobs.RemoteReplicationJobRequest)Owner.Request).RemoteMasterCoreId);
        }
    }
}
