/*
 * Supplies the reporting setup for the per-recovery-point database attachability background job.
 * The constructor passes the owning job and a static map to the base
 * ChildBackgroundJobReportingComponent. The map ties the started, finished, canceled and failed
 * event kinds to the recovery-point attachability event types. SelectDetailsInfoInternal reads the
 * owner's request and turns its database, instance and recovery point names into one details
 * record.
 */
namespace Replay.Core.Implementation.Events
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;

   using Replay.Core.Contracts.BackgroundJobs;
   using Replay.Core.Contracts.Events.EventDefinitions;
   using Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint;
   using Replay.Core.Contracts.Sql;
   using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

   /// <summary>
   /// A reporting component for the database attachability background job.
   /// </summary>
   public class DatabaseAttachabilityJobReportingComponent : ChildBackgroundJobReportingComponent
   {
      #region Constants

      /// <summary>
      /// Shared by every instance and built once. Entries must not be added or removed at runtime.
      /// </summary>
      private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new Dictionary
      <BackgroundJobEventType, Type>
      {
         {
            BackgroundJobEventType.Started,
            typeof(DatabaseAttachabilityStartedEvent)
         },
         {
            BackgroundJobEventType.Finished,
            typeof(DatabaseAttachabilityFinishedEvent)
         },
         {
            BackgroundJobEventType.Canceled,
            typeof(DatabaseAttachabilityCanceledEvent)
         },
         {
            BackgroundJobEventType.Failed,
            typeof(DatabaseAttachabilityFailedEvent)
         }
      };

      #endregion Constants

      #region Constructors

      /// <summary>
      /// Initializes a new instance of the <see cref="DatabaseAttachabilityJobReportingComponent"/> class.
      /// </summary>
      /// <param name="owner">The owner.</param>
      public DatabaseAttachabilityJobReportingComponent(IBackgroundJob owner) : base(owner, OverriddenEventsMap)
      {
      }

      #endregion Constructors

      #region Methods

      /// <summary>
      /// Selects the event details info for the job.
      /// </summary>
      protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
      {
         // The owner's request must be a DatabaseAttachabilityJobRequest, or this cast throws
         // InvalidCastException. Because this is an iterator, the cast happens on first
         // enumeration, not when the method is called.
         var request = (DatabaseAttachabilityJobRequest)Owner.Request;
         // The constructor takes the database name first, then the instance name, then the
         // recovery point name. Swapping the first two would mislabel the event.
         yield return new DatabaseAttachabilityEventDetailsInfo(request.DatabaseName, request.InstanceName, request.RecoveryPointName);
      }
      #endregion Methods
   }
}
