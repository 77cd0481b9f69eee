/*
 * Reports the mountability check job's lifecycle through mount-check specific events. Start, end,
 * cancel and error are mapped to their own event types, and each event's details name the recovery
 * point given to the constructor.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs
{
    public class MountabilityCheckJobReportingComponent : BackgroundJobReportingComponent
    {
        private readonly string _recoveryPointName;
        /// <summary>
        /// Static, so every instance shares one mapping, which does not depend on the job.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new Dictionary<BackgroundJobEventType, Type> { { BackgroundJobEventType.Start, typeof(MountCheckStartedForAgentEvent) }, { BackgroundJobEventType.End, typeof(MountCheckFinishedForAgentEvent) }, { BackgroundJobEventType.Cancel, typeof(MountCheckCanceledForAgentEvent) }, { BackgroundJobEventType.Error, typeof(MountCheckFailedForAgentEvent) } };

        public MountabilityCheckJobReportingComponent(IBackgroundJob owner, string recoveryPointName) : base(owner, OverriddenEventsMap)
        {
            _recoveryPointName = recoveryPointName;
        }

        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // Yields exactly one details object, holding only the recovery point name.
            yield return new MountabilityCheckJobEventDetailsInfo(_recoveryPointName);
        }
    }
}
