/*
 * Gives a background job rollback-specific reporting by swapping the generic started, finished,
 * cancelled and failed events for rollback event types, and by attaching one details record built
 * from the volume names, recovery point time and agent ids captured at construction. The public
 * constructor passes the shared static map, while the protected one lets a derived component
 * supply its own.
 */
using System.Collections.Generic;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Restore;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

using System;

namespace Replay.Core.Implementation.Rollback
{
    public class RollbackJobReportingComponent : BackgroundJobReportingComponent
    {
        #region Private fields

        private readonly AgentIdsCollection _agentIds;
        private readonly string _volumeNames;
        private readonly DateTime _recoveryPointTime;

        #endregion

        #region .ctors

        public RollbackJobReportingComponent(IBackgroundJob owner, string volumeNames, DateTime recoveryPointTime, AgentIdsCollection agentIds)
            : this(owner, volumeNames, recoveryPointTime, agentIds, OverriddenEventsMap)
        {
        }
        protected RollbackJobReportingComponent(IBackgroundJob owner, string volumeNames, DateTime recoveryPointTime, AgentIdsCollection agentIds, Dictionary<BackgroundJobEventType, Type> overriddenEventsMap)
            : base(owner, overriddenEventsMap)
        {
            _volumeNames = volumeNames;
            _recoveryPointTime = recoveryPointTime;
            _agentIds = agentIds;
        }

        #endregion

        #region Locals

        /// <summary>
        /// Static field initializers run before the first instance is built, so this map is already
        /// set when the public constructor hands it to the base.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap =
            new Dictionary<BackgroundJobEventType, Type>
                {
                    { BackgroundJobEventType.Started, typeof(RollbackStartedEvent) },
                    { BackgroundJobEventType.Finished, typeof(RollbackFinishedEvent) },
                    { BackgroundJobEventType.Cancelled, typeof(RollbackCancelledEvent) },
                    { BackgroundJobEventType.Failed, typeof(RollbackFailedEvent) }
                };

        #endregion

        /// <summary>
        /// Yields exactly one details record, built from the stored constructor values, so each
        /// event gets the same volume, time and agent data.
        /// </summary>
        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            yield return new RollbackEventDetailsInfo(_volumeNames, _recoveryPointTime, _agentIds);
        }
    }
}
