/*
 * Turns an event message template into text. It finds the known placeholder names in the template
 * and gets each one's value from the event or from the agent, repository, job, remote core and
 * branding providers. The name and value pairs then go to the text composer. Names are read once
 * in the constructor, and each maps to a function that, given an event, yields a deferred value
 * getter. Retrieval runs only for names present in the template, and any exception is logged and
 * replaced by a localized failure text. Composition repeats so that values containing placeholders
 * are expanded too.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Archive;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Replication;
using Replay.ServiceHost.Implementation.Services;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Core.Implementation.Agents;
using Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents;

namespace Replay.Core.Implementation.Events
{
    public class TemplatedMessagesBuilder : BaseService, ITemplatedMessagesBuilder
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// One found placeholder: its name without angle brackets or dots, its value or failure
        /// text, and whether retrieval succeeded.
        /// </summary>
        private class PlaceHolder
        {
            public string Name { get; set; }
            public object Value { get; set; }
            public bool IsValueValid { get; set; }
        }

        /// <summary>
        /// Stripped from both ends of a name before it is passed to the composer, so
        /// "&lt;agentName&gt;" becomes "agentName" and "&lt;details." becomes "details".
        /// </summary>
        private static readonly char[] _placeholderTrimChars = new[] {'>', '<', '.'};

        private readonly IAgentsProvider _agentsProvider;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly IRemoteCoresProvider _remoteCoresProvider;
        private readonly IEventTextComposer _eventTextComposer;
        private readonly IWhiteLabelingInformation _whiteLabelingInfo;
        private readonly IAgentNameSelector _agentNameSelector;

        /// <summary>
        /// Keyed by placeholder name, ignoring case. The outer function binds an event and the
        /// inner one does the lookup, so lookup errors surface only when the inner function runs.
        /// </summary>
        private readonly Dictionary<string, Func<IEvent, Func<object>>> _retriverFunctions;

        private readonly System.Collections.ObjectModel.ReadOnlyCollection<string> _placeholderNames;

        public TemplatedMessagesBuilder(IAgentNameSelector agentNameSelector,
                                        IRepositoriesProvider repositoriesProvider,
                                        IBackgroundJobsProvider backgroundJobsProvider,
                                        IRemoteCoresProvider remoteCoresProvider,
                                        IEventTextComposer eventTextComposer,
                                        IWhiteLabelingService whiteLabelingService,
                                        IAgentsProvider agentsProvider)
        {
            _agentNameSelector = agentNameSelector;
            _repositoriesProvider = repositoriesProvider;
            _backgroundJobsProvider = backgroundJobsProvider;
            _remoteCoresProvider = remoteCoresProvider;
            _eventTextComposer = eventTextComposer;
            _agentsProvider = agentsProvider;
            _whiteLabelingInfo = whiteLabelingService.WhiteLabelingInfo;
            
            
            // This list sets both which placeholders are searched for and the maximum number of
            // composition passes.
            _placeholderNames = new System.Collections.ObjectModel.ReadOnlyCollection<string>(EventMessagePlaceholders.GetPlaceholders(false).ToList());

            _retriverFunctions = GetRetrieverFunctions();
        }

        public bool IsTemplateValid(string messageTemplate)
        {
            return _eventTextComposer.IsTemplateValid(messageTemplate);
        }

        /// <summary>
        /// Composing repeats because a substituted value, such as the event message, can itself
        /// contain placeholders. It stops when no known placeholder text remains, when the
        /// composer fails, or after as many passes as there are known placeholder names.
        /// </summary>
        public string BuildEventMessage(IEvent eventObject, string messageTemplate)
        {
            bool isTemplateValid = true;
            // Caps the loop at the number of known names. For example, with 30 names it composes
            // at most 30 times, even if each pass leaves new placeholder text behind.
            int passesLeft = _placeholderNames.Count;

            string message = messageTemplate;

            IList<PlaceHolder> placeholders = GetPlaceholdersFromMessageTemplate(eventObject, message);
            while (placeholders.Any() && isTemplateValid && passesLeft-- > 0)
            {
                // If any value failed in this pass, the text is still composed with the failure
                // text, but no further pass runs.
                isTemplateValid = placeholders.All(x => x.IsValueValid);

                // The composer receives trimmed names as keys. On failure the loop stops, and
                // message keeps whatever the composer wrote to its out parameter.
                if (!_eventTextComposer.TryComposeText(message, placeholders.ToDictionary(x => x.Name, x => x.Value), out message))
                {
                    break;
                }
                // Searches the newly composed text again; finding nothing ends the loop.
                placeholders = GetPlaceholdersFromMessageTemplate(eventObject, message);
            }

            return message;
        }

        public static char[] GetPlaceholderTrimChars()
        {
            return _placeholderTrimChars;
        }

        private IList<PlaceHolder> GetPlaceholdersFromMessageTemplate(IEvent eventObject, string messageTemplate)
        {
            // Names that do not occur in the template yield null and are dropped, so only present
            // placeholders are retrieved.
            return _placeholderNames.Select(name => RetrievePlaceholder(eventObject, messageTemplate, name))
                .Where(placeHolder => placeHolder != null)
                .ToList();
        }

        private PlaceHolder RetrievePlaceholder(IEvent eventObject, string messageTemplate, string placeholderName)
        {
            // A case-insensitive substring test. The closing '>' keeps names with a shared prefix,
            // such as <event> and <eventCode>, apart, while "<details." matches any <details.…>
            // reference.
            return messageTemplate.ToUpperInvariant().Contains(placeholderName.ToUpperInvariant())
                                       ? GetPlaceholder(GetPlaceholderValueRetrieverFunction(placeholderName, eventObject), placeholderName)
                                       : null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch Exception here")]
        static private PlaceHolder GetPlaceholder(Func<object> valueRetriever, string placeholderName)
        {
            // The value starts as the localized failure text with IsValueValid false, and both are
            // replaced only when the retriever returns.
            PlaceHolder placeholder = new PlaceHolder
            {
                Name = placeholderName.Trim(_placeholderTrimChars),
                Value = SafeFormatter.Format(EventsLocalization.Culture, EventsLocalization.FailedToRetrieveValueTemplate, placeholderName),
                IsValueValid = false
            };

            try
            {
                placeholder.Value = valueRetriever();
                placeholder.IsValueValid = true;
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to retrieve value for placeholder {0}", placeholderName);
            }
            return placeholder;
        }

        private Func<object> GetPlaceholderValueRetrieverFunction(string placeholderName, IEvent eventObject)
        {
            try
            {
                // Calling the outer function only binds the event, so this catch sees only a name
                // missing from the dictionary, not errors from fetching the value.
                return _retriverFunctions[placeholderName](eventObject);
            }
            catch (KeyNotFoundException)
            {
                // The fallback getter does not throw, so an unknown name counts as a valid value
                // whose text names the placeholder and the company.
                return () =>
                    {
                        _logger.Error(
                            "Failed to find retrieval function for placeholder '{0}'. Looks like somebody has added a new placeholder to resource file and forgot to create placeholder handling logic for it",
                            placeholderName);
                        return SafeFormatter.Format(EventsLocalization.Culture, EventsLocalization.UnknownPlaceholderTemplateString, placeholderName, _whiteLabelingInfo.CompanyName);
                    };
            }
        }

        // ReSharper disable CyclomaticComplexity
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification="This method was designed for that")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification="This method was designed for that")]
        private Dictionary<string, Func<IEvent, Func<object>>> GetRetrieverFunctions()
        {
            // Entries keyed with _____ ignore the event and return machine or branding values.
            // Nullable .Value and provider indexers throw when an id is absent or unknown, and
            // GetPlaceholder turns that into the failure text.
            return new Dictionary<string, Func<IEvent, Func<object>>>(StringComparer.OrdinalIgnoreCase)
                {
                    { "<hostName>",                   _____ => () => Environment.MachineName },
                    { "<productName>",                _____ => () => _whiteLabelingInfo.ProductName },
                    { "<agentProductName>",           _____ => () => _whiteLabelingInfo.AgentProductName },
                    { "<agentProductNamePlural>",     _____ => () => _whiteLabelingInfo.AgentProductNamePlural },
                    { "<companyName>",                _____ => () => _whiteLabelingInfo.CompanyName },
                    { "<shortCompanyName>",           _____ => () => _whiteLabelingInfo.ShortCompanyName },
                    { "<shortProductName>",           _____ => () => _whiteLabelingInfo.ShortProductName },
                    { "<coreProductName>",            _____ => () => _whiteLabelingInfo.CoreProductName },

                    { "<details.",                    alert => () => alert.DetailsInfo },
                    { "<agentName>",                  alert => () => GetAgentName(alert) },
                    { "<agentNameToReplicate>",       alert => () => alert.DetailsInfo is AgentReplicationEventDetailsInfo ? ((AgentReplicationEventDetailsInfo) alert.DetailsInfo).DisplayName : string.Empty },
                    { "<repositoryName>",             alert => () => _repositoriesProvider.AllRepositories[alert.DetailsInfo.RepositoryId.Value].Name },
                    { "<jobSummary>",                 alert => () => _backgroundJobsProvider.GetInfoById(alert.DetailsInfo.JobId.Value, false).Summary },
                    { "<remoteSlaveCoreName>",        alert => () => _remoteCoresProvider.AllSlaveCores[alert.DetailsInfo.RemoteSlaveCoreId.Value].DisplayName },
                    { "<remoteMasterCoreName>",       alert => () => _remoteCoresProvider.AllMasterCores[alert.DetailsInfo.RemoteMasterCoreId.Value].DisplayName },
                    { "<remoteMasterCoreNameValue>",  alert => () => alert.DetailsInfo.RemoteMasterCoreName },
                    { "<remoteSlaveCoreNameValue>",   alert => () => alert.DetailsInfo.RemoteSlaveCoreName },
                    { "<level>",                      alert => () => alert.EventType.EventLevel.ToLocalizedString() },
                    { "<name>",                       alert => () => alert.EventType.EventKind.EventFriendlyName },
                    { "<localTimestamp>",             alert => () => new DateTimeOffset(alert.Timestamp).ToLocalTime() },
                    { "<utcTimestamp>",               alert => () => alert.Timestamp },
                    { "<description>",                alert => () => alert.EventType.Description },
                    { "<message>",                    alert => () => alert.Message },
                    { "<coreAdminUrl>",               alert => () => new Uri(SafeFormatter.Format(System.Globalization.CultureInfo.InvariantCulture, "https://{0}:8006/{1}/admin/", Environment.MachineName, "apprecovery")) },
                    { "<eventCode>",                  alert => () => alert.DetailsInfo is ApplianceDetailsInfo ? ((ApplianceDetailsInfo) alert.DetailsInfo).EventCode : string.Empty },
                    { "<eventMessage>",               alert => () => alert.DetailsInfo is ApplianceDetailsInfo ? ((ApplianceDetailsInfo) alert.DetailsInfo).EventMessage : string.Empty },
                    { "<event>",                      alert => () => alert },
                    { "<agentType>",                  alert => () =>
                                                        {
                                                            // Single throws unless the details hold exactly one
                                                            // agent id. An id the agents provider does not know
                                                            // gives AgentType.Unknown.
                                                            var agentId = alert.DetailsInfo.AgentIds.Single();
                                                            IAgent agent;
                                                            if (_agentsProvider.AllAgents.TryGetValue(agentId, out agent))
                                                            {
                                                                return agent.AgentType; 
                                                            }
                                                            return AgentType.Unknown;
                                                        }},
                };
        }
        // ReSharper restore CyclomaticComplexity

        private string GetAgentName(Replay.Core.Contracts.Events.IEvent alert)
        {
            // Prefers a non-empty name in protection details, then in archive details. Only then
            // does it resolve each agent id through the name selector and join the names with a
            // comma and space. A null id list gives an empty string.
            var eventDetailsInfo = alert.DetailsInfo as ProtectionEventDetailsInfo;
            if (eventDetailsInfo != null && !string.IsNullOrEmpty(eventDetailsInfo.AgentName))
            {
                return eventDetailsInfo.AgentName;
            }

            var archiveEventDetailsInfo = alert.DetailsInfo as ArchiveEventDetailsInfo;
            if (archiveEventDetailsInfo != null && !string.IsNullOrEmpty(archiveEventDetailsInfo.AgentDisplayName))
            {
                return archiveEventDetailsInfo.AgentDisplayName;
            }

            if (alert.DetailsInfo.AgentIds == null)
            {
                return string.Empty;
            }

            return string.Join(", ", alert.DetailsInfo.AgentIds.Select(_agentNameSelector.SelectAgentDisplayName));
        }
    }
}
