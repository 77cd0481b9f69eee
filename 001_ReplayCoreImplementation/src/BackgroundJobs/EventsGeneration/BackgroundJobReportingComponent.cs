/*
 * Decides, for each background job event type, which event class to raise for one owning job and
 * what details to attach. A per-instance override map given at construction takes precedence over
 * the built-in map of five event types, and an override mapped to null marks that event as
 * unsupported. Details come either from a virtual hook that subclasses supply for overridden types
 * or from a single default entry holding the localized job type and summary. Each entry is then
 * stamped with the owner's agent ids and job id, plus the failure reason for failed events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Annotations;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Jobs;
using Replay.Core.Contracts.Utilities;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.BackgroundJobs.EventsGeneration
{
    public class BackgroundJobReportingComponent : IBackgroundJobReportingComponent
    {
        /// <summary>
        /// Never null after construction; a key with a null value means the event type is switched
        /// off for this owner.
        /// </summary>
        private readonly Dictionary<BackgroundJobEventType, Type> _overriddenEventsMap;

        private readonly Dictionary<BackgroundJobEventType, Type> _eventsMap = new Dictionary<BackgroundJobEventType, Type>
                                                                               {
                                                                                   {
                                                                                       BackgroundJobEventType
                                                                                           .Queued,
                                                                                       typeof
                                                                                           (BackgroundJobQueuedEvent)
                                                                                   },
                                                                                   {
                                                                                       BackgroundJobEventType
                                                                                           .Started,
                                                                                       typeof
                                                                                           (BackgroundJobStartedEvent)
                                                                                   },
                                                                                   {
                                                                                       BackgroundJobEventType
                                                                                           .Completed,
                                                                                       typeof
                                                                                           (BackgroundJobCompletedEvent)
                                                                                   },
                                                                                   {
                                                                                       BackgroundJobEventType
                                                                                           .Canceled,
                                                                                       typeof
                                                                                           (BackgroundJobCanceledEvent)
                                                                                   },
                                                                                   {
                                                                                       BackgroundJobEventType.Failed,
                                                                                       typeof (BackgroundJobFailedEvent)
                                                                                   }
                                                                               };

        /// <summary>
        /// Lists the same five event types that are the keys of the built-in map.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes", Justification = "Mutable? but how?")]
        public static readonly ReadOnlyCollection<BackgroundJobEventType> AllEventsTypes =
            new ReadOnlyCollection<BackgroundJobEventType>(new List<BackgroundJobEventType>
                                                           {
                                                               BackgroundJobEventType.Queued,
                                                               BackgroundJobEventType.Started,
                                                               BackgroundJobEventType.Completed,
                                                               BackgroundJobEventType.Canceled,
                                                               BackgroundJobEventType.Failed
                                                           });

        public BackgroundJobReportingComponent([NotNull] IBackgroundJob owner,
                                               [CanBeNull] Dictionary<BackgroundJobEventType, Type> overriddenEventsMap
                                                   = null)
        {
            Owner = owner;
            // A missing map becomes an empty one, so the lookups below need no null check and fall
            // back to the built-in map for every type.
            _overriddenEventsMap = overriddenEventsMap ?? new Dictionary<BackgroundJobEventType, Type>();
        }

        /// <summary>
        /// Must be assigned before SelectDetailsInfo is called for a type without an override,
        /// because the default details read its placeholder replacements.
        /// </summary>
        [ExternalDependency]
        public IWhiteLabelingService WhiteLabelingService { get; set; }

        protected IBackgroundJob Owner { get; private set; }

        public Type SelectEventType(BackgroundJobEventType eventType)
        {
            // Example: with an override of Canceled to null, Canceled returns null while Started
            // still returns BackgroundJobStartedEvent; a type found in neither map makes the
            // dictionary indexer throw KeyNotFoundException.
            return (_overriddenEventsMap.ContainsKey(eventType) ? _overriddenEventsMap : _eventsMap)[eventType];
        }

        public IEnumerable<EventDetailsInfo> SelectDetailsInfo(BackgroundJobEventType eventType)
        {
            IEnumerable<EventDetailsInfo> infos;

            // The source entries are built right away, but Select applies the initializer lazily,
            // so the owner's ids and failure reason are read when the result is enumerated.
            if (_overriddenEventsMap.ContainsKey(eventType))
            {
                infos = SelectDetailsInfoInternal();
            }
            else
            {
                EventDetailsInfo[] defaultInfo = new[] {SelectDefaultDetailsInfo()};

                infos = defaultInfo;
            }

            return infos.Select(SelectDetailsInfoInitializer(eventType));
        }

        public bool IsEventSupported(BackgroundJobEventType eventType)
        {
            // True for any type that is not overridden; false only when the override map sends it
            // to null.
            return !_overriddenEventsMap.ContainsKey(eventType) || _overriddenEventsMap[eventType] != null;
        }

        /// <summary>
        /// Hook for subclasses that override event types; the base version applies the same agent
        /// and job id stamping as the default path.
        /// </summary>
        protected virtual EventDetailsInfo InitializeDetailsInfo(EventDetailsInfo info)
        {
            return InitializeDefaultDetailsInfo(info);
        }

        /// <summary>
        /// Called only for overridden event types, so any subclass that passes an override map must
        /// supply its own details here.
        /// </summary>
        protected virtual IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            throw new InvalidOperationException("This method shouldn't be called. Typically it indicates you should override something.");
        }

        private Func<EventDetailsInfo, EventDetailsInfo> SelectDetailsInfoInitializer(BackgroundJobEventType eventType)
        {
            return info =>
                   {
                       // Overridden types go through the virtual hook so subclasses can adjust the
                       // entry; all other types get only the agent and job ids.
                       info = _overriddenEventsMap.ContainsKey(eventType)
                                  ? InitializeDetailsInfo(info)
                                  : InitializeDefaultDetailsInfo(info);

                       // Applied after either initializer, so failed events carry the owner's
                       // failure reason whichever path built the entry.
                       if (eventType == BackgroundJobEventType.Failed)
                       {
                           info.ErrorDetails = Owner.FailureReason;
                       }

                       return info;
                   };
        }

        private EventDetailsInfo SelectDefaultDetailsInfo()
        {
            // The job type is localized with the white-labeling placeholder replacements, the same
            // way the report writer names job types.
            return new BackgroundJobEventDetailsInfo(Owner.JobType.ToLocalizedString(
                WhiteLabelingService.PlaceholdersReplacements), Owner.Summary);
        }

        private EventDetailsInfo InitializeDefaultDetailsInfo(EventDetailsInfo info)
        {
            // Changes the given entry in place and returns that same object.
            info.AgentIds = Owner.Request.AgentIds;
            info.JobId = Owner.Id;

            return info;
        }
    }
}
