using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.DataContracts.Filter;
using Replay.Core.Contracts.StatusSummary;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// The events of the core: their types, the recent ones in memory and the stored ones; alerts can be dismissed.
    /// </summary>
    public interface IEventsService
    {
        IEnumerable<IEventType> EventTypes { get; }

        EventsConfiguration CurrentConfiguration { get; }

        /// <summary>
        /// Whether events of the core's own service jobs are notified.
        /// </summary>
        bool ServiceJobsNotificationEnabled { get; }

        EventTypeGroupInfoCollection SelectEventTypeGroups();

        EventDetail SelectEventDetail(Guid id);

        EventSummariesCollection SelectCachedEventsByDate(DateTime fromDate, uint recordCount);

        void DismissAgentAlerts(Guid agentId);

        void DismissCoreAlerts();

        void DismissEvent(Guid eventId);

        EventSummariesCollection GetEvents(EventSearchParameters searchParameters);

        EventSummariesCollection GetEventsByPage(uint eventsPerPage, uint page, EventSearchParameters searchParameters);

        int GetEventsCount(EventSearchParameters searchParameters);
    }
}
