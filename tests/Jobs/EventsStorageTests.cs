/*
 * Raises two failed-job events in a started Core and waits until the stored count reaches 2. It
 * then reads them back in pages and dismisses one. Both events count as alerts at first, so after
 * the dismissal exactly the other one must remain as an alert.
 */
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.DataContracts.Filter;
using Replay.Core.Contracts.Events.EventDefinitions.Jobs;
using Replay.Core.Implementation.Events;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// The events the started Core raises, kept in its database and read back.
    /// </summary>
    public class EventsStorageTests
    {
        [Fact]
        public void RaisedEventsAreReadBackByPageAndCountAndADismissedAlertIsNoLongerAnAlert()
        {
            StartedCoreWithDatabase.Run(() =>
            {
                var events = Container.Current.Resolve<IEventsService>();
                var generator = Container.Current.Resolve<IEventGenerator>();
                generator.GenerateEvent<BackgroundJobFailedEvent, BackgroundJobEventDetailsInfo>(new BackgroundJobEventDetailsInfo());
                generator.GenerateEvent<BackgroundJobFailedEvent, BackgroundJobEventDetailsInfo>(new BackgroundJobEventDetailsInfo());
                var all = new EventSearchParameters();
                // Generation may return before storage completes, so the test waits for the count
                // before reading pages.
                StartedCoreWithDatabase.Eventually(() => events.GetEventsCount(all) == 2);

                // Two page reads are concatenated. The asserts need two distinct ids among them
                // and the first entry no older than the second.
                var pages = events.GetEventsByPage(1, 1, all).Concat(events.GetEventsByPage(1, 2, all)).ToList();
                Assert.Equal(2, events.GetEventsCount(all));
                Assert.Equal(2, pages.Select(x => x.Id).Distinct().Count());
                Assert.True(pages[0].UtcTimestamp >= pages[1].UtcTimestamp);

                var alerts = new EventSearchParameters { IsAlert = true };
                // The first entry is dismissed, so the alert query must then return only the
                // second.
                events.DismissEvent(pages[0].Id);
                StartedCoreWithDatabase.Eventually(() => events.GetEventsCount(alerts) == 1);
                Assert.Equal(pages[1].Id, events.GetEvents(alerts).Single().Id);
            });
        }
    }
}
