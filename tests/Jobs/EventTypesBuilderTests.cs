/*
 * Builds every event type from the contracts with the real resource manager, description builder
 * and friendly-name builder. It checks that there are more than 200 types and that the failed-job
 * type has a real description. The white-labeling temp folder is deleted in the finally block.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.WhiteLabeling;
using Replay.Core.Contracts.Events.EventDefinitions.Jobs;
using Replay.Core.Implementation.Events;
using Replay.Localization;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class EventTypesBuilderTests
    {
        [Fact]
        public void EveryEventTypeOfTheContractsIsBuiltWithItsTexts()
        {
            var folder = Path.Combine(Path.GetTempPath(), "p2-events-" + Guid.NewGuid().ToString("N"));
            try
            {
                var localization = new LocalizationService();
                var descriptionBuilder = new EventDescriptionBuilder(new WhiteLabelingService(new ConfigurationService(folder)), new EventTextComposer());
                var friendlyNameBuilder = new EventFriendlyNameBuilder(descriptionBuilder, localization, new ResourceManagerWrapperFactory());
                var resourceManager = new EventResourceManager("Replay.Core.Contracts.Events.EventDefinitions.EventTexts", "Replay.Core.Contracts.dll", localization);
                var builder = new EventTypesBuilder(new EventTypeFactory(resourceManager, descriptionBuilder, friendlyNameBuilder), localization);

                var eventTypes = builder.GetEventTypes().ToList();

                // 200 is only a lower bound, so adding event types does not break the test.
                Assert.True(eventTypes.Count > 200);
                // Single also fails if two built types share the failed-job event's full name.
                var failed = eventTypes.Single(x => x.EventKind.EventFullName == typeof(BackgroundJobFailedEvent).FullName);
                // "Unknown event type" is the resource manager's fallback text. Its absence shows
                // the description came from the resources.
                Assert.DoesNotContain("Unknown event type", failed.Description);
            }
            finally
            {
                // Runs even when an assertion throws, so the folder never outlives the test.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
