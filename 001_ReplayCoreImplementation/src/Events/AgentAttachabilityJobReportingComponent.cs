/*
 * Supplies the reporting setup for the agent attachability background job. The constructor hands
 * the owning job and a static map to the base ChildBackgroundJobReportingComponent. The map pairs
 * each of four job event kinds (started, finished, canceled, failed) with the nightly
 * attachability event type used for it. SelectDetailsInfoInternal supplies the detail records for
 * those events.
 */
namespace Replay.Core.Implementation.Events
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;

   using Replay.Core.Contracts.BackgroundJobs;
   using Replay.Core.Contracts.Events.EventDefinitions;
   using Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly;
   using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

   /// <summary>
   /// A reporting component for the agent attachability background job.
   /// </summary>
   public class AgentAttachabilityJobReportingComponent : ChildBackgroundJobReportingComponent
   {
      #region Constants

      /// <summary>
      /// Only these four event kinds are mapped. One static dictionary is shared by every instance
      /// of this component, so it must stay unmodified after initialization.
      /// </summary>
      private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new Dictionary
      <BackgroundJobEventType, Type>
      {
         {
            BackgroundJobEventType.Started,
            typeof(AgentAttachabilityStartedEvent)
         },
         {
            BackgroundJobEventType.Finished,
            typeof(AgentAttachabilityFinishedEvent)
         },
         {
            BackgroundJobEventType.Canceled,
            typeof(AgentAttachabilityCanceledEvent)
         },
         {
            BackgroundJobEventType.Failed,
            typeof(AgentAttachabilityFailedEvent)
         }
      };

      #endregion Constants

      #region Constructors

      /// <summary>
      /// Initializes a new instance of the <see cref="AgentAttachabilityJobReportingComponent"/> class.
      /// </summary>
      /// <param name="owner">The owner.</param>
      public AgentAttachabilityJobReportingComponent(IBackgroundJob owner) : base(owner, OverriddenEventsMap)
      {
      }

      #endregion Constructors

      #region Methods

      /// <summary>
      /// Selects the event details info for the job.
      /// </summary>
      protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
      {
         // Yields exactly one details object built with no arguments, so no data from the owner's
         // request is read. The iterator body runs only when the result is enumerated.
         yield return new AgentAttachabilityEventDetailsInfo();
      }
      #endregion Methods
   }
}
