/*
 * Reports the Oracle integrity check job's events. It tells the base reporting component to raise
 * Oracle-specific event types for start, finish, cancel and failure, and attaches the recovery
 * point name as the only event detail.
 */
using System;
using System.Collections.Generic;

using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Oracle;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Oracle.IntegrityCheck
{
    public class OracleIntegrityCheckJobReportingComponent : BackgroundJobReportingComponent
    {
        #region Private data

        /// <summary>
        /// Only these four job event types are mapped to Oracle-specific events; the map is shared
        /// by every instance.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap =
            new Dictionary<BackgroundJobEventType, Type>
            {
                { BackgroundJobEventType.Started, typeof(OracleIntegrityCheckStartedEvent) },
                { BackgroundJobEventType.Finished, typeof(OracleIntegrityCheckFinishedEvent) },
                { BackgroundJobEventType.Canceled, typeof(OracleIntegrityCheckCanceledEvent) },
                { BackgroundJobEventType.Failed, typeof(OracleIntegrityCheckFailedEvent) }
            };

        private readonly string _recoveryPointName;

        #endregion

        #region Constructor
        public OracleIntegrityCheckJobReportingComponent(IBackgroundJob owner, string recoveryPointName)
            : base(owner, OverriddenEventsMap)
        {
            // Captured once at construction; the job builds a new component on each access, which
            // looks the name up again.
            _recoveryPointName = recoveryPointName;
        }

        #endregion

        /// <summary>
        /// Yields exactly one detail, built from the recovery point name captured in the
        /// constructor.
        /// </summary>
        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            yield return new OracleIntegrityCheckEventDetailsInfo(_recoveryPointName);
        }
    }
}
