/*
 * Fills white-labeling names into event text. The constructor reads the placeholder list once.
 * BuildEventDescription then checks the text for each placeholder and, only for those present,
 * gets a getter on the white-labeling info from GetPlaceholderValueRetrieverFunction and calls it.
 * It passes the resulting map to the text composer, keyed by names with the angle brackets
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Replay.Core.Contracts.Events;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Events
{
	public class EventDescriptionBuilder : IEventDescriptionBuilder
	{
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		private static readonly char[] PlaceholderTrimChars = new[] { '>', '<' };
		private readonly IWhiteLabelingService _whiteLabelingService;
		private readonly IEventTextComposer _eventTextComposer;

		/// <summary>
		/// Filled once in the constructor. Entries are matched below against bracketed literals
		/// such as "&lt;productName&gt;", so they are expected in that form.
		/// </summary>
		private ReadOnlyCollection<string> _placeholderNames;

		public EventDescriptionBuilder(IWhiteLabelingService whiteLabelingService, IEventTextComposer eventTextComposer)
		{
			_whiteLabelingService = whiteLabelingService;
			_eventTextComposer = eventTextComposer;
			_placeholderNames = new ReadOnlyCollection<string>(EventMessagePlaceholders.GetPlaceholders(true).ToList());
		}

		public string BuildEventDescription(string eventDescription)
		{
			// Holds only placeholders that occur in the text and have a non-null value; for
			// example "<productName>" becomes the key "productName".
			var placeholderValues = GetPlaceholderValues(eventDescription);
			
			var eventMessage = _eventTextComposer.ComposeText(eventDescription, placeholderValues);
			return eventMessage;
		}

		public static char[] GetPlaceholderTrimChars()
		{
			return PlaceholderTrimChars;
		}

		private IDictionary<string, object> GetPlaceholderValues(string eventDescription)
		{
			var placeholderValues = new Dictionary<string, object>();

			foreach (var placeholderName in _placeholderNames)
			{
				var placeholderValue = RetrievePlaceholderValue(eventDescription, placeholderName);
				// A null value leaves the placeholder out of the map. Two entries that trim to the
				// same key would make Add throw.
				if (placeholderValue != null)
					placeholderValues.Add(placeholderName.Trim(PlaceholderTrimChars), placeholderValue);
			}

			return placeholderValues;
		}

		private object RetrievePlaceholderValue(string eventDescription, string placeholderName)
		{
			// Case-insensitive substring test. The leading bracket stops "<productName>" from
			// matching inside "<shortProductName>", because there 'T' comes before "PRODUCTNAME>".
			// A null description throws here whenever the list is non-empty.
			if (!eventDescription.ToUpperInvariant().Contains(placeholderName.ToUpperInvariant()))
				return null;

			// The getter is built and invoked only for placeholders that occur in the text, so the
			// unknown-placeholder error below is logged only when such a placeholder is actually
			// used.
			return GetPlaceholderValueRetrieverFunction(placeholderName).Invoke();
		}

		private Func<object> GetPlaceholderValueRetrieverFunction(string placeholderName)
		{
			if (string.Compare(placeholderName, "<coreProductName>", StringComparison.OrdinalIgnoreCase) == 0)
				return () => _whiteLabelingService.WhiteLabelingInfo.CoreProductName;

			if (string.Compare(placeholderName, "<productName>", StringComparison.OrdinalIgnoreCase) == 0)
				return () => _whiteLabelingService.WhiteLabelingInfo.ProductName;

			if (string.Compare(placeholderName, "<agentProductName>", StringComparison.OrdinalIgnoreCase) == 0)
				return () => _whiteLabelingService.WhiteLabelingInfo.AgentProductName;

            if (string.Compare(placeholderName, "<agentProductNamePlural>", StringComparison.OrdinalIgnoreCase) == 0)
                return () => _whiteLabelingService.WhiteLabelingInfo.AgentProductNamePlural;

            if (string.Compare(placeholderName, "<companyName>", StringComparison.OrdinalIgnoreCase) == 0)
                return () => _whiteLabelingService.WhiteLabelingInfo.CompanyName;

			if (string.Compare(placeholderName, "<shortCompanyName>", StringComparison.OrdinalIgnoreCase) == 0)
				return () => _whiteLabelingService.WhiteLabelingInfo.ShortCompanyName;

            if (string.Compare(placeholderName, "<shortProductName>", StringComparison.OrdinalIgnoreCase) == 0)
                return () => _whiteLabelingService.WhiteLabelingInfo.ShortProductName;

			// Any name not handled above gets a getter that logs an error and returns a localized
			// fallback text built from the placeholder name and the company name.
			return () =>
			{
				_logger.Error("Failed to find retrieval function for placeholder '{0}'. Looks like somebody has added a new placeholder to resource file and forgot to create placeholder handling logic for it", placeholderName);
				return SafeFormatter.Format(EventsLocalization.Culture, EventsLocalization.UnknownPlaceholderTemplateString, placeholderName, _whiteLabelingService.WhiteLabelingInfo.CompanyName);
			};
		}
	}
}
