using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Oracle;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Oracle.Remount
{
    /// <summary>
    /// Component that is responsible for events reported by the Oracle remount job.
    /// </summary>
  public class OracleRemountJobReportingComponent : BackgroundJobReportingComponent
    {
        /// <summary>
        /// Replaces the generic started, finished and failed events with Oracle remount types. The
        /// job is declared non-cancelable, so it has no Canceled entry.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new Dictionary<BackgroundJobEventType, Type>
        {
          { BackgroundJobEventType.Started, typeof(OracleRemountJobStartedEvent) },
          { BackgroundJobEventType.Finished, typeof(OracleRemountJobFinishedEvent) },
          { BackgroundJobEventType.Failed, typeof(OracleRemountJobFailedEvent) }
        };
        
        private readonly string _agentId;

        /// <summary>
        /// Creates an instance of this component.
        /// </summary>
        /// <param name="owner">An instance of background job that is a owner of this component.</param>
        /// <param name="agentId">The agent ID.</param>
        public OracleRemountJobReportingComponent(IBackgroundJob owner, string agentId) : base(owner, OverriddenEventsMap)
        {
            _agentId = agentId;
        }

        /// <summary>
        /// Provides the overridden details info for the Oracle remount job.
        /// </summary>
        /// <returns>Event details info collection per Oracle server.</returns>
        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
          // Reports one details entry for the whole job, identified only by the agent ID.
          yield return new OracleRemountJobEventDetailsInfo(_agentId);
        }
    }
}
