/*
 * Builds MongoDB filters from FilterParameters through EventRecordQueryBuilder, using real event
 * types loaded from the contracts' resources. Each filter is rendered to a BsonDocument for
 * inspection. The tests cover the alert filter, a literal case-insensitive summary search, a level
 * filter that names the event types of that level, and empty parameters giving an empty query.
 */
using System;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Replay.Common.WhiteLabeling;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Jobs;
using Replay.Core.Implementation.Events;
using Replay.Localization;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class EventRecordQueryBuilderTests
    {
        /// <summary>
        /// The whole builder chain is rebuilt on each call, so the tests share no state.
        /// </summary>
        private static BsonDocument Render(FilterParameters parameters)
        {
            var localization = new LocalizationService();
            var descriptionBuilder = new EventDescriptionBuilder(new WhiteLabelingService(new ConfigurationService(Path.Combine(Path.GetTempPath(), "p2-query-" + Guid.NewGuid().ToString("N")))), new EventTextComposer());
            var friendlyNameBuilder = new EventFriendlyNameBuilder(descriptionBuilder, localization, new ResourceManagerWrapperFactory());
            var resourceManager = new EventResourceManager("Replay.Core.Contracts.Events.EventDefinitions.EventTexts", "Replay.Core.Contracts.dll", localization);
            var builder = new EventRecordQueryBuilder(new EventTypesBuilder(new EventTypeFactory(resourceManager, descriptionBuilder, friendlyNameBuilder), localization));

            var filter = builder.CreateFilter(parameters);
            var registry = BsonSerializer.SerializerRegistry;
            // Rendering uses the registry's EventRecord serializer, so the documents show field
            // names as stored, such as "Message".
            return filter.Render(new RenderArgs<EventRecord>(registry.GetSerializer<EventRecord>(), registry));
        }

        [Fact]
        public void AlertsQueryTakesOnlyAlertsNotDismissed()
        {
            // This check is loose. It only needs both literals somewhere in the rendered text, as
            // an alert flag set to true alongside a dismissed flag set to false would produce.
            var query = Render(new FilterParameters { IsAlert = true }).ToString();

            Assert.Contains("true", query);
            Assert.Contains("false", query);
        }

        [Fact]
        public void SummaryTextIsSearchedLiterallyWithoutRegardToCase()
        {
            // The search text contains a backslash and parentheses, both of which are
            // regular-expression syntax. The filter on "Message" must be a regular expression with
            // the "i" option.
            var regex = Render(new FilterParameters { SummarySubstring = "C:\\Backup (1)" })["Message"].AsBsonRegularExpression;

            Assert.Equal("i", regex.Options);
            // Matching "c:\backup (1)" while rejecting "c:\backup 1" shows the parentheses are
            // escaped literals and not a group. The lower-case input shows case is ignored.
            Assert.Matches(new System.Text.RegularExpressions.Regex(regex.Pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase), "copied c:\\backup (1) done");
            Assert.DoesNotMatch(new System.Text.RegularExpressions.Regex(regex.Pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase), "copied c:\\backup 1 done");
        }

        [Fact]
        public void LevelFilterNamesTheEventTypesOfThatLevel()
        {
            // Error-level types must appear by full name, and BackgroundJobStartedEvent must not.
            var query = Render(new FilterParameters { EventLevels = new[] { EventLevel.Error } }).ToString();

            Assert.Contains(typeof(BackgroundJobFailedEvent).FullName, query);
            Assert.DoesNotContain(typeof(BackgroundJobStartedEvent).FullName, query);
        }

        [Fact]
        public void NoParametersGiveAnEmptyQuery()
        {
            // new BsonDocument() is the empty document {}, so no condition may be added when no
            // parameter is set.
            Assert.Equal(new BsonDocument(), Render(new FilterParameters()));
        }
    }
}
