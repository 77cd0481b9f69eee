using System.Globalization;
using System.Resources;
using Replay.Core.Contracts.Events;

namespace Replay.Core.Implementation.Events
{
    /// <summary>
    /// Reads strings of a resource manager; a missing resource gives null instead of an exception.
    /// </summary>
    public class ResourceManagerWrapper : IResourceManagerWrapper
    {
        private readonly ResourceManager _resourceManager;

        public ResourceManagerWrapper(ResourceManager resourceManager)
        {
            _resourceManager = resourceManager;
        }

        public string GetString(string name, CultureInfo culture)
        {
            try
            {
                return _resourceManager.GetString(name, culture);
            }
            catch (MissingManifestResourceException)
            {
                return null;
            }
        }
    }
}
