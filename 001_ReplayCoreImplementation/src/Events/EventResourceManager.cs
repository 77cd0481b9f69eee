/*
 * Looks up localized message templates and descriptions for event types in a resource assembly
 * loaded from the directory of the running assembly. Resource keys are derived from the event type
 * name. Lookups fall back from the localization service's current culture to the invariant
 * culture, and then to a fixed "Unknown event type" text, so callers always get a non-null string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using Replay.Core.Contracts.Events;
using System;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Events
{
    public class EventResourceManager : IEventResourceManager
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly ResourceManager _resourceManager;
        private readonly ILocalizationService _localizationService;

        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFrom", Justification = "I provide exact path to assembly so all should be OK")]
        public EventResourceManager(string resourceName, string assemblyName, ILocalizationService localizationService)
        {
            // assemblyName is resolved relative to the folder holding this code's assembly, not
            // the process working directory.
            var assemblyPath = Path.Combine(GetBasePath(), assemblyName);
            Assembly assembly = null;

            try
            {
                assembly = System.Reflection.Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to load assembly '{0}'", assemblyPath);
                // Rethrows after logging, so a missing or unloadable resource assembly makes
                // construction fail.
                throw;
            }

            _resourceManager = new ResourceManager(resourceName, assembly);
            _localizationService = localizationService;
        }

        public string GetEventMessageTemplate(Type eventType)
        {
            return GetReliableEventString(eventType.Name, "Message");
        }

        public string GetEventTypeDescription(Type eventType)
        {
            return GetReliableEventString(eventType.Name, "Description");
        }

        private string GetReliableEventString(string eventName, string replaceFor)
        {
            // Every occurrence of "Event" in the type name is replaced. For example,
            // BackupFailedEvent with "Message" gives the key BackupFailedMessage.
            var resourceKey = eventName.Replace("Event", replaceFor);
            var result = _resourceManager.GetString(resourceKey, _localizationService.CurrentCulture);
            if (result is null)
            {
                _logger.Error("{0} for event type {1} is not found in culture {2}", replaceFor, eventName, _localizationService.CurrentCulture.EnglishName);
                result = _resourceManager.GetString(resourceKey, CultureInfo.InvariantCulture);
                if (result is null)
                {
                    _logger.Error("{0} for event type {1} is not found even in default culture", replaceFor, eventName);
                    // Names the type in the text so the missing entry can be traced from the
                    // displayed message.
                    result = string.Format(CultureInfo.InvariantCulture, "Unknown event type ({0})", eventName);
                }
            }
            return result;
        }

        private static string GetBasePath()
        {
            var currentAssembly = Assembly.GetExecutingAssembly();
            // CodeBase is a file URI; LocalPath turns it into a file system path and
            // GetDirectoryName drops the file name.
            var uri = new Uri(currentAssembly.CodeBase);
            var htmlDirectory = uri.LocalPath;
            var path = Path.GetDirectoryName(htmlDirectory);
            return path;
        }
    }
}
