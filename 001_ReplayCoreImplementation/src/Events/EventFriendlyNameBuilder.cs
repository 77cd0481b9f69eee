/*
 * Turns an event name into a display name. It first looks up a localized resource string for the
 * current culture and runs it through the description builder, which fills in placeholders. If the
 * culture has no such string, it builds a readable name from the identifier.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Events
{
    public class EventFriendlyNameBuilder : IEventFriendlyNameBuilder
    {
        const string GroupPostfix = "Group";
        const string EventPostfix = "Event";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IResourceManagerWrapperFactory _resourceManagerFactory;
        private readonly ILocalizationService _localizationService;
        private readonly IEventDescriptionBuilder _eventDescriptionBuilder;
        private readonly IResourceManagerWrapper _resourceManager;


        public EventFriendlyNameBuilder(IEventDescriptionBuilder eventDescriptionBuilder, ILocalizationService localizationService,
                                        IResourceManagerWrapperFactory resourceManagerFactory)
        {
            _localizationService = localizationService;
            _resourceManagerFactory = resourceManagerFactory;
            _eventDescriptionBuilder = eventDescriptionBuilder;
            _resourceManager = _resourceManagerFactory.CreateResourceManagerWrapper(EventFriendlyNameLocalization.ResourceManager);
        }


        public string BuildEventFriendlyName(string eventName)
        {
            var eventFriendlyName = _resourceManager.GetString(eventName, _localizationService.CurrentCulture);

            if (!string.IsNullOrEmpty(eventFriendlyName))
                return _eventDescriptionBuilder.BuildEventDescription(eventFriendlyName);

            _logger.Warn("Culture {0} is missing a friendly name for event '{1}'", _localizationService.CurrentCulture.DisplayName, eventName);

            // For example, "BackupJobFailedEvent" has no "Group", loses "Event" to give
            // "BackupJobFailed", and the regex turns that into " Backup Job Failed", trimmed to
            // "Backup Job Failed". Digit runs split too, so "Exchange2010" becomes "Exchange
            // 2010".
            eventName = TrimPostfix(eventName, GroupPostfix);
            eventName = TrimPostfix(eventName, EventPostfix);

            return Regex.Replace(eventName, @"([A-Z]|\d+)", " $1").TrimStart();
        }

        private static string TrimPostfix(string eventName, string postfix)
        {
            var postfixIndex = eventName.LastIndexOf(postfix, StringComparison.OrdinalIgnoreCase);
            // This cuts at the last case-insensitive occurrence anywhere in the name and drops
            // everything after it. A match at index 0 leaves the name unchanged, so a name such as
            // "Event" is not emptied.
            return postfixIndex > 0 ? eventName.Substring(0, postfixIndex) : eventName;
        }
    }
}
