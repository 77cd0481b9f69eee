/*
 * Reports a transfer background job, swapping the generic started, finished, canceled and failed
 * events for transfer-specific ones and attaching the volume names as event details. The event map
 * is chosen once, at construction, from the child jobs' statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Transfer
{
	public class TransferJobReportingComponent : BackgroundJobReportingComponent
	{
		private readonly string _volumeNames;

		private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new Dictionary
			<BackgroundJobEventType, Type>
				{
					{ BackgroundJobEventType.Started, typeof(TransferStartedEvent) },
					{ BackgroundJobEventType.Finished, typeof(TransferFinishedEvent) },
					{ BackgroundJobEventType.Canceled, typeof(TransferCanceledEvent) },
					{ BackgroundJobEventType.Failed, typeof(TransferFailedEvent) }
				};

		public TransferJobReportingComponent(IParentBackgroundJob owner, string volumeNames) : base(owner, SelectOverriddenEventsMap(owner))
		{
			_volumeNames = volumeNames;
		}

		protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
		{
			yield return new TransferEventDetailsInfo()
			{
				VolumeNames = _volumeNames
			};
		}

		private static Dictionary<BackgroundJobEventType, Type> SelectOverriddenEventsMap(IParentBackgroundJob owner)
		{
			// allDone is true when no child job has status Completed, including when there are no
			// children; then the standard map is used. If any child completed, for example one of
			// three, a failure is reported as TransferPartiallyFailedEvent instead.
			var allDone = owner.ChildJobs.All(ch => ch.Status != JobStatus.Completed);

			return allDone
				? OverriddenEventsMap
				: OverriddenEventsMap.ToDictionary(i => i.Key,
					i => i.Key == BackgroundJobEventType.Failed ? typeof(TransferPartiallyFailedEvent) : i.Value);
		}
	}
}
