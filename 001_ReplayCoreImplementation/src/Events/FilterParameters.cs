/*
 * Carries the criteria that EventRecordQueryBuilder.CreateFilter turns into a MongoDB filter. Null
 * or empty lists, default times, a blank substring and a false IsAlert leave their criterion out.
 */
using System;
using System.Collections.Generic;

using Replay.Core.Contracts.Events;

namespace Replay.Core.Implementation.Events
{
	public class FilterParameters
	{
		public IEnumerable<Guid> CoreIds { get; set; }
		public IEnumerable<Guid> AgentIds { get; set; }
		public IEnumerable<Guid> JobIds { get; set; }
		public IEnumerable<EventLevel> EventLevels { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public string SummarySubstring { get; set; }

		public bool IsAlert { get; set; }
	}
}
