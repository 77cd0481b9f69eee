/*
 * Reports the events of a repository optimization background job. The base's four generic job
 * events are replaced with events specific to optimization, and every event carries the
 * repository's id and name.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.DvmRepository;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

// ReSharper disable CheckNamespace
namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization
{
    public class OptimizationJobReportingComponent : BackgroundJobReportingComponent
    {
        /// <summary>
        /// Only the started, succeeded, canceled and failed job events are remapped. This single
        /// static map is shared by all instances.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap =
            new Dictionary<BackgroundJobEventType, Type>
            {
                { BackgroundJobEventType.Started, typeof(RepositoryOptimizationStartedEvent) },
                { BackgroundJobEventType.Succeeded, typeof(RepositoryOptimizationSucceededEvent) },
                { BackgroundJobEventType.Canceled, typeof(RepositoryOptimizationCanceledEvent) },
                { BackgroundJobEventType.Failed, typeof(RepositoryOptimizationFailedEvent) }
            };

        private readonly Guid _repositoryId;
        private readonly string _repositoryName;

        public OptimizationJobReportingComponent(IBackgroundJob owner, Guid repositoryId, string repositoryName)
            : base(owner, OverriddenEventsMap)
        {
            _repositoryId = repositoryId;
            _repositoryName = repositoryName;
        }

        /// <summary>
        /// Produces one details record per event. It holds the repository id and name captured at
        /// construction.
        /// </summary>
        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            yield return new RepositoryOptimizationJobEventDetailsInfo(_repositoryId, _repositoryName);
        }
    }
}
