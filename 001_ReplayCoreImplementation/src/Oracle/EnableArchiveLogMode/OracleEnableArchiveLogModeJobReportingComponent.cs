using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Oracle;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Oracle.EnableArchiveLogMode
{
    /// <summary>
    /// Basic reporting component for Oracle EnableArchiveLogMode job, can be used to report significant milestones within EnableArchiveLogMode jobs.
    /// </summary>
    public class OracleEnableArchiveLogModeJobReportingComponent : BackgroundJobReportingComponent
    {
        private readonly string _agentId;

        /// <summary>
        /// A map with overridden events defined, these are just override types that override default events.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, System.Type> OverriddenEventsMap = new Dictionary<BackgroundJobEventType, System.Type>
        {
            { BackgroundJobEventType.Begin, typeof(OracleEnableArchiveLogStartedEvent) },
            { BackgroundJobEventType.End, typeof(OracleEnableArchiveLogFinishedEvent) },
            { BackgroundJobEventType.Error, typeof(OracleEnableArchiveLogFailedEvent) }
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="OracleEnableArchiveLogModeJobReportingComponent" /> class.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="agentId">The agent identifier.</param>
        public OracleEnableArchiveLogModeJobReportingComponent(IBackgroundJob owner, string agentId)
            : base(owner, OverriddenEventsMap)
        {
            // The id is kept as a string and passed unchanged into every event's details.
            _agentId = agentId;
        }

        /// <inheritdoc />
        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // Every event from this job carries just the agent id as its detail. The Begin, End
            // and Error events use the Oracle-specific types from OverriddenEventsMap.
            yield return new EnableArchiveLogEventDetailsInfo(_agentId);
        }
    }
}
