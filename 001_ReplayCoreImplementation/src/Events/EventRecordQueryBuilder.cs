/*
 * Translates FilterParameters into a MongoDB filter on EventRecord. It starts from an empty
 * document, which matches every record, and ANDs in one clause for each criterion that is set.
 * Null or empty lists, default DateTime values and blank substrings add nothing. Event levels are
 * mapped to full event type names through the event types builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using MongoDB.Bson;
using MongoDB.Driver;

using Replay.Core.Contracts.Events;

namespace Replay.Core.Implementation.Events
{
	public class EventRecordQueryBuilder : IEventRecordQueryBuilder
	{
		private readonly IEventTypesBuilder _eventTypesBuilder;

		public EventRecordQueryBuilder(IEventTypesBuilder eventTypesBuilder)
		{
			_eventTypesBuilder = eventTypesBuilder;
		}

		public FilterDefinition<EventRecord> CreateFilter(FilterParameters filterParameters)
		{
			var filter = (FilterDefinition<EventRecord>)new BsonDocument();

			var filterBuilder = Builders<EventRecord>.Filter;

			if (filterParameters.CoreIds != null && filterParameters.CoreIds.Any())
				filter = filter & filterBuilder.In(x => x.CoreId, filterParameters.CoreIds);

			if (filterParameters.AgentIds != null && filterParameters.AgentIds.Any())
			{
				// Matches records that have the list field AgentIds overlapping the requested ids,
				// or the single AgentId field equal to one of them.
				var agentIdsFilter = (filterBuilder.Exists("AgentIds") & filterBuilder.AnyIn(x => x.AgentIds, filterParameters.AgentIds))
									 |
									 (filterBuilder.Exists("AgentId") & filterBuilder.In("AgentId", filterParameters.AgentIds));

				filter = filter & agentIdsFilter;
			}

			if (filterParameters.JobIds != null && filterParameters.JobIds.Any())
				filter = filter & filterBuilder.Exists(x => x.JobId) & filterBuilder.In("JobId", filterParameters.JobIds);

			if (filterParameters.EventLevels != null && filterParameters.EventLevels.Any())
				filter = filter & filterBuilder.In(x => x.EventTypeName, GetCorrespondingEventTypeNames(filterParameters.EventLevels));

			if (filterParameters.IsAlert)
				filter = filter & filterBuilder.Eq(x => x.IsAlert, true) & filterBuilder.Eq(x => x.IsDismissed, false);

			if (filterParameters.StartTime != default(DateTime))
				filter = filter & filterBuilder.Gte(x => x.UtcTimestamp, filterParameters.StartTime);

			if (filterParameters.EndTime != default(DateTime))
				filter = filter & filterBuilder.Lte(x => x.UtcTimestamp, filterParameters.EndTime);

			if (!string.IsNullOrWhiteSpace(filterParameters.SummarySubstring))
				filter = filter & filterBuilder.Regex(x => x.Message, new BsonRegularExpression(Regex.Escape(filterParameters.SummarySubstring), "i"));

			return filter;
		}

		private IEnumerable<string> GetCorrespondingEventTypeNames(IEnumerable<EventLevel> eventLevels)
		{
			return _eventTypesBuilder.GetEventTypes().Where(eventType => eventLevels.Contains(eventType.EventLevel)).Select(x => x.EventKind.EventFullName);
		}
	}
}
