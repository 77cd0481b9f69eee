/*
 * Reports a rollback-to-recovery-instance job through the generic rollback job reporting base. It
 * adds no logic of its own: the owner, volume names, recovery point time and agent ids pass
 * unchanged to the base constructor along with a fixed event map.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Restore;

namespace Replay.Core.Implementation.Rollback
{
    public class RollbackToRecoveryInstanceReportingComponent : RollbackJobReportingComponent
    {
        /// <summary>
        /// Static and shared by every instance; it maps four job event kinds to the
        /// recovery-instance event types supplied to the base class.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new Dictionary<BackgroundJobEventType, Type>
        {
            { BackgroundJobEventType.Started, typeof(RollbackToRecoveryInstanceStartedEvent) },
            { BackgroundJobEventType.Finished, typeof(RollbackToRecoveryInstanceFinishedEvent) },
            { BackgroundJobEventType.Cancelled, typeof(RollbackToRecoveryInstanceCancelledEvent) },
            { BackgroundJobEventType.Failed, typeof(RollbackToRecoveryInstanceFailedEvent) }
        };

        /// <summary>
        /// The body is empty, so all behavior comes from the base class.
        /// </summary>
        public RollbackToRecoveryInstanceReportingComponent(
            IBackgroundJob owner,
            string volumeNames,
            DateTime recoveryPointTime,
            AgentIdsCollection agentIds) : base(owner, volumeNames, recoveryPointTime, agentIds, OverriddenEventsMap)
        {

        }
    }
}
