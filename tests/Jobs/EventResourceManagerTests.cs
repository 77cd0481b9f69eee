/*
 * Reads event texts from the EventTexts resources in Replay.Core.Contracts.dll. It checks the
 * failed-job message and description, and the fixed text returned for a type that has no
 * resources.
 */
using Replay.Core.Contracts.Events.EventDefinitions.Jobs;
using Replay.Core.Implementation.Events;
using Replay.Localization;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class EventResourceManagerTests
    {
        private static EventResourceManager Create()
        {
            return new EventResourceManager("Replay.Core.Contracts.Events.EventDefinitions.EventTexts", "Replay.Core.Contracts.dll", new LocalizationService());
        }

        [Fact]
        public void EventTypeGetsItsMessageAndDescription()
        {
            var manager = Create();

            Assert.Equal("Background job failed.", manager.GetEventMessageTemplate(typeof(BackgroundJobFailedEvent)));
            Assert.Contains("background job failed", manager.GetEventTypeDescription(typeof(BackgroundJobFailedEvent)));
        }

        [Fact]
        public void TypeWithoutTextsGetsAFixedText()
        {
            // The fallback text wraps the type's short name in parentheses. For this test class
            // that gives "Unknown event type (EventResourceManagerTests)".
            Assert.Equal("Unknown event type (EventResourceManagerTests)", Create().GetEventMessageTemplate(typeof(EventResourceManagerTests)));
        }
    }
}
